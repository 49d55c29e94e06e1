using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form {
 // ---- fixed assets (App.Accounting.cs) ----
 /// <summary>The asset id to export: one that exists, or null for every asset.</summary>
 string ConfiguredId(string id){return id!=null&&data.Assets.Any(x=>x.Id==id)?id:null;}
 void ExportAssets(string id){var list=data.Assets.Where(a=>id==null||a.Id==id).ToList();MessageBox.Show(Export("demirbaslar.csv",new[]{"Kimlik","Demirbaş","Edinim","Başlangıç ayı","Ömür / ay","Maliyet TL","Birikmiş TL","Net TL","Durum"},list.Select(a=>{var acc=data.AccumulatedDepreciation(a.Id);return new object[]{a.Id,a.Name,BusinessData.BusinessDay(a.Acquired).ToString("dd.MM.yyyy"),BusinessData.BusinessDay(a.StartMonth).ToString("MM.yyyy"),a.Months,a.Cost,acc,a.Cancelled?0m:a.Cost-acc,a.Cancelled?"İptal":"Aktif"};}))+" satır aktarıldı.");}

 // ---- App.Printers.cs ----
 bool leaving,processing;
 /// <summary>Keeps a change that a page or dialog made on data directly: saved like any other operation; the dialog closes and the page is shown again.</summary>
 void Apply(string message){if(Commit(()=>{})){var dialog=Form.ActiveForm;if(dialog!=null&&dialog!=this&&dialog.Modal)dialog.Close();MessageBox.Show(message,business);RefreshCurrent();}else if(remote!=null)LoadRemote();}
 static string P(ComboBox c){return c.SelectedItem==null?"":c.SelectedItem.ToString();}
 void RecordedDocuments(){var p=Page("Kayıtlı işlem belgesi / Windows baskı");var g=Table(new[]{"Kimlik","Tarih","Tür","Belge no","Tutar"},420);foreach(var e in data.Entries.Where(x=>!x.Cancelled).OrderByDescending(x=>x.Date))g.Rows.Add(e.Id,e.Date.ToString("dd.MM.yyyy HH:mm"),e.Type,e.DocumentNo,e.Amount);p.Controls.Add(g);p.Controls.Add(Btn("Belgeyi göster / yazdır",new RecordedDocumentPrint{g=g,app=this}.ShowDocument,true));}
 /// <summary>Opens the recorded document of the entry whose id or document number was typed or scanned.</summary>
 void OpenRecordedDocument(string text){processing=true;try{var q=(text??"").Trim();if(q.Length==0)return;var e=data.Entries.FirstOrDefault(x=>x.Id==q||x.DocumentNo==q);if(e==null){MessageBox.Show("Kayıt bulunamadı: "+q);return;}RecordedDocuments();foreach(var g in ActivePageGrids())foreach(DataGridViewRow r in g.Rows)if((string)r.Cells[0].Value==e.Id){g.CurrentCell=r.Cells[0];new RecordedDocumentPrint{g=g,app=this}.ShowDocument();return;}}finally{processing=false;}}
 IEnumerable<DataGridView> ActivePageGrids(){var all=new List<DataGridView>();Action<Control> walk=null;walk=c=>{foreach(Control x in c.Controls){if(x is DataGridView&&x.Visible)all.Add((DataGridView)x);walk(x);}};walk(this);return all;}

 // ---- e-document queue scope (App.EDocumentAndAccountingScopes.cs) ----
 private sealed partial class EDeliveryQueue {public App app;public EDeliveryServiceInfo info;public FlowLayoutPanel f,bar;public DataGridView grid;public ComboBox provider;public TextBox series;public NumericUpDown year;public Func<EDeliveryRecord> selected;public Action fill,fit,updateActions;public Action<string> operation;}
 private sealed class KeyAndType<TKey,TType>{public TKey Key;public TType Type;}
 // ---- year end and automatic backup pages (App.Admin.cs) ----
 string CurrentUser{get{return remote==null?Workstation.CurrentUser():remote.Name;}}
 /// <summary>The book rows the annual review reads.</summary>
 IEnumerable<BookRow> rows{get{return data.BookRows();}}
 static string MaintenanceTaxYear(string year){int y;if(!int.TryParse(year,out y)||y<2000||y>DateTime.Today.Year)throw new ArgumentException("Geçersiz yıl: "+year);return y.ToString();}
 /// <summary>The whole year through its last day, as the annual review asks the server for it.</summary>
 static Book MaintenanceAddItems(string year){return new Book{Month="0",To=MaintenanceTaxYear(year)+"-12-31"};}
 static decimal Number(object value){return Convert.ToDecimal(value,System.Globalization.CultureInfo.InvariantCulture);}
 static string Unit(string unit){return string.IsNullOrWhiteSpace(unit)?"Adet":unit.Trim();}
 /// <summary>The rows of a listing answer (JSON in Export); cancelled rows only when asked for.</summary>
 static IEnumerable<Dictionary<string,object>> Query(ApiResponse r,string module,Book period,bool includeCancelled){var list=string.IsNullOrEmpty(r.Export)?new List<Dictionary<string,object>>():WireJson.Decode<List<Dictionary<string,object>>>(r.Export);return list.Where(x=>includeCancelled||!x.ContainsKey("Iptal")||!Convert.ToBoolean(x["Iptal"]));}
 void PrintTextReport(string text,string title){DocumentWindow(title+"\r\n\r\n"+text,null);}
 void SaveTextReport(string text,string title){using(var save=new SaveFileDialog{Filter="Metin belgesi|*.txt",FileName=string.Concat(title.Split(Path.GetInvalidFileNameChars()))+".txt"})if(save.ShowDialog(this)==DialogResult.OK)File.WriteAllText(save.FileName,text,new System.Text.UTF8Encoding(true));}
 /// <summary>Tells how many labels went to the printer, and when.</summary>
 void Stamp(int labels){MessageBox.Show(labels+" etiket yazıcıya gönderildi ("+Stamp()+"). Raf etiketlerini kontrol ettikten sonra onaylayın.","Toplu etiket");}
 void Start(Action work){var cursor=Cursor;Cursor=Cursors.WaitCursor;try{work();}catch(Exception ex){MessageBox.Show(ex.Message);}finally{Cursor=cursor;}}
 /// <summary>The verification / recovery code typed in the box, without spaces; null when none.</summary>
 static string TypedFactor(TextBox box){var code=new string((box.Text??"").Where(c=>!char.IsWhiteSpace(c)).ToArray());return code.Length==0?null:code;}
 BusinessClient VerificationRemote(){if(remote==null)throw new InvalidOperationException("Bu işlem için ana sunucuya giriş gerekli.");return remote;}
 /// <summary>The outcome of an operation that may need the verification / recovery code typed on the page.</summary>
 sealed class ProtectedOperation{public bool Completed;public ApiResponse Response;public string KeyCode,Message;}
 /// <summary>Runs the operation; when the server asks for the verification code, says so and leaves it for the user to type the code and try again.</summary>
 ProtectedOperation RetryWithProtectionCode(Control page,BusinessClient client,Func<string> operation){var r=new ProtectedOperation();try{r.Message=operation();r.Response=client.Last;r.KeyCode=r.Response.BackupInfo==null?null:r.Response.BackupInfo.KeyCode;r.Completed=true;MessageBox.Show(page.FindForm(),r.Message);}catch(Exception ex){if(ex.Message.IndexOf("kod",StringComparison.OrdinalIgnoreCase)<0)throw;MessageBox.Show(page.FindForm(),ex.Message+"\n\nDoğrulama / kurtarma kodunu yazıp yeniden deneyin.");}return r;}
 /// <summary>Asks for the administrator password and runs the call with it; a text answer is shown.</summary>
 void ConfirmPassword(Control page,Func<string,object> call){using(var d=Editor("Yönetici parolası")){var box=Flow(d,true);var pw=Field(box,"Yönetici parolanız","");pw.UseSystemPasswordChar=true;box.Controls.Add(Btn("Onayla",()=>{try{var answer=call(pw.Text);pw.Clear();d.Close();if(answer is string)MessageBox.Show(page.FindForm(),(string)answer);}catch(Exception ex){MessageBox.Show(d,ex.Message);}},true));d.ShowDialog(page.FindForm());}}
}
