/*
 * Small helper classes nested in App hold the controls and callbacks for the e-document,
 * fixed-asset and journal screens, so button and grid events can call plain instance methods. The
 * delivery queue reads records from info and filters them by the selected provider. Each user
 * action there goes to the server as an ApiRequest through app.remote.Require, and the server page
 * is then reloaded. Local edits instead pass a delegate that changes app.data to app.Commit; only
 * when that returns true do they close their dialog and rebuild the owning page. Every grid these
 * classes read keeps the record or asset Id in cell 0, and all selection lookups depend on that.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml.Serialization;

internal partial class App : Form {
 private sealed partial class EDeliveryQueue {
  /// <summary>
  /// With no provider chosen (SelectedIndex -1) every record is listed; otherwise only records
  /// whose ProviderId is null or equals the provider text. Rows are cleared first, so repeated
  /// calls do not stack duplicates. The last column only reports whether OriginalBase64 has been
  /// fetched.
  /// </summary>
  public void FillGrid(){grid.Rows.Clear();foreach(EDeliveryRecord r in info.Records.Where(delegate(EDeliveryRecord x){return provider.SelectedIndex<0||x.ProviderId==null||x.ProviderId==provider.Text;}))grid.Rows.Add(r.Id,r.Document,DeliveryLabel(r.State),DeliveryLabel(r.CancelState),r.OriginalBase64==null?"Alınmadı":"Alındı");}
  /// <summary>
  /// Refills through the fill delegate so the grid follows the current provider choice.
  /// </summary>
  public void ProviderChanged(object sender,EventArgs e){fill();}
  /// <summary>
  /// Returns null only when no row is current; Single throws if the Id in cell 0 matches no record,
  /// or more than one, in info.Records.
  /// </summary>
  public EDeliveryRecord SelectedRecord(){return grid.CurrentRow==null?null:info.Records.Single(delegate(EDeliveryRecord x){return x.Id==Convert.ToString(grid.CurrentRow.Cells[0].Value);});}
  /// <summary>
  /// op is the server operation name and is sent with the provider text and the record Id; any
  /// failure while building or sending is shown through ShowOperationProblem.
  /// </summary>
  public void RunOperation(string op){EDeliveryRecord r=selected();if(r==null)return;try{ApiRequest q=new ApiRequest{Op=op,EDProvider=provider.Text,EDJob=r.Id};
   // Cancellation needs a reason: an empty trimmed reason makes the button do nothing and keeps
   // the dialog open. Other ops are sent at once. The server page is reloaded after the dialog
   // closes, whether or not a request went out.
   if(op=="edoc-cancel"){using(Form d=app.Editor("Resmî iptal talebi")){FlowLayoutPanel box=app.Flow(d,true);TextBox reason=app.Field(box,"İptal gerekçesi","");box.Controls.Add(app.L("",10));box.Controls.Add(app.Btn("Talebi planla",delegate{q.EDReason=reason.Text.Trim();if(q.EDReason.Length==0)return;try{app.remote.Require(q);d.Close();}catch(Exception ex){app.ShowOperationProblem(ex.Message,"E-belge işlemi",false);}},false));app.FitElectronicEditor(box);d.ShowDialog(app);}}else app.remote.Require(q);app.EDeliveryServerPage();}catch(Exception ex){app.ShowOperationProblem(ex.Message,"E-belge işlemi",false);}}
  public void EditCredential(){if(provider.SelectedIndex<0)return;
   // The admin password and optional MFA code travel in the same request as the provider secret.
   using(Form d=app.Editor("E-belge erişim bilgileri")){FlowLayoutPanel box=app.Flow(d,true);TextBox own=app.Field(box,"Yönetici parolanız","");own.UseSystemPasswordChar=true;TextBox factor=app.Field(box,"İki aşamalı doğrulama kodu (açıksa)","");TextBox secret=app.Field(box,"Sağlayıcı API erişim bilgisi","");secret.UseSystemPasswordChar=true;box.Controls.Add(app.L("",10));
    // Fields are cleared and the dialog closed only after the server accepts, so on failure the
    // typed values stay for another try.
    box.Controls.Add(app.Btn("Sunucuda şifreli kaydet",delegate{try{app.remote.Require(new ApiRequest{Op="edoc-credential",EDProvider=provider.Text,Password=own.Text,MfaCode=factor.Text,EDSecret=secret.Text});secret.Clear();own.Clear();d.Close();}catch(Exception ex){app.ShowOperationProblem(ex.Message,"Erişim bilgisi",false);}},false));app.FitElectronicEditor(box);d.ShowDialog(app);}}
  /// <summary>
  /// Only drafts whose State is "Hazır" can be queued; MarkReady in EDocumentCenter is what sets
  /// that state.
  /// </summary>
  public void QueueDocument(){if(provider.SelectedIndex<0)return;EDocumentRecord[] ready=app.data.EDocuments.Where(delegate(EDocumentRecord x){return x.State=="Hazır";}).ToArray();if(ready.Length==0){MessageBox.Show("Önce hazırlık merkezinde hazır taslak oluşturun.");return;}
   // The combo items are built in the same order as ready, so pick.SelectedIndex indexes ready
   // directly.
   using(Form d=app.Editor("Hazır belge seç")){FlowLayoutPanel box=app.Flow(d,true);ComboBox pick=app.Select(box,"Taslak",ready.Select(delegate(EDocumentRecord x){return x.Kind+" / "+x.SourceType+" / "+x.Source+" / "+x.Id;}).ToArray());
    // The series is trimmed and upper-cased with invariant rules, e.g. " ab " becomes "AB"; the
    // year control value is cast to int.
    box.Controls.Add(app.Btn("Kuyruğa al",delegate{try{app.remote.Require(new ApiRequest{Op="edoc-prepare",EDProvider=provider.Text,EDDocument=ready[pick.SelectedIndex].Id,EDSeries=series.Text.Trim().ToUpperInvariant(),EDYear=(int)year.Value});d.Close();app.EDeliveryServerPage();}catch(Exception ex){app.ShowOperationProblem(ex.Message,"Kuyruk",false);}},false));app.FitElectronicEditor(box);d.ShowDialog(app);}}
  public void ExportOriginal(){EDeliveryRecord r=selected();if(r==null||r.OriginalBase64==null){MessageBox.Show("Önce özgün dosyayı arşive alın, ardından Yenile seçin.");return;}
   // The stored Base64 text is decoded and written byte for byte to the chosen file.
   SaveFileDialog save=new SaveFileDialog{FileName="belge-orijinal-"+r.Id.Substring(0,12)+".bin",Filter="Özgün sağlayıcı dosyası|*.bin|Tüm dosyalar|*.*"};using(save)if(save.ShowDialog(app)==DialogResult.OK)File.WriteAllBytes(save.FileName,Convert.FromBase64String(r.OriginalBase64));}
  /// <summary>
  /// Only buttons whose Tag is a string are touched. Local export needs just a fetched original;
  /// all others also need a provider and a record. Example: State "Queued" enables send and
  /// withdraw; State "Accepted" with CancelState "None" enables cancel, and also archive while
  /// OriginalBase64 is null.
  /// </summary>
  public void UpdateActionStates(){EDeliveryRecord r=selected();foreach(Button b in bar.Controls.OfType<Button>().Where(delegate(Button x){return x.Tag is string;})){string o=(string)b.Tag;if(o=="local-export")b.Enabled=r!=null&&r.OriginalBase64!=null;else{bool prov=provider.SelectedIndex>=0&&r!=null;if(o=="edoc-send"||o=="edoc-withdraw")b.Enabled=prov&&r.State=="Queued";else if(o=="edoc-query")b.Enabled=prov&&new[]{"Sending","Unknown","Pending"}.Contains(r.State);else if(o=="edoc-cancel")b.Enabled=prov&&r.State=="Accepted"&&r.CancelState=="None";else if(o=="edoc-cancel-query")b.Enabled=prov&&new[]{"Sending","Unknown","Pending"}.Contains(r.CancelState);else if(o=="edoc-archive")b.Enabled=prov&&r.State=="Accepted"&&r.OriginalBase64==null;}}}
  public void SelectionChanged(object sender,EventArgs e){updateActions();}
  /// <summary>
  /// Width is client width minus horizontal padding minus 30, floored at 250; e.g. 900 and 20 give
  /// 850. A MaximumSize height of 0 lets labels wrap instead of growing wider.
  /// </summary>
  public void FitLayout(){int width=Math.Max(250,f.ClientSize.Width-f.Padding.Horizontal-30);grid.Width=width;bar.MaximumSize=new Size(width,0);foreach(Label l2 in f.Controls.OfType<Label>())l2.MaximumSize=new Size(width,0);bar.PerformLayout();f.PerformLayout();}
  public void PanelResized(object sender,EventArgs e){fit();}
 }
 /// <summary>
 /// Binds one operation name to a page so a button can call page.operation with it.
 /// </summary>
 private sealed class OperationButton{public EDeliveryQueue page;public string op;public void Run(){page.operation(op);}}
 private sealed class EDocumentCenter{public FlowLayoutPanel f;public DataGridView grid;public Func<EDocumentRecord> selected;public FlowLayoutPanel bar;public DataGridView history;public Action fit;public App app;
  /// <summary>
  /// Unlike the delivery queue, FirstOrDefault gives null when the Id is gone instead of throwing.
  /// </summary>
  public EDocumentRecord SelectedRecord(){return grid.CurrentRow==null?null:app.data.EDocuments.FirstOrDefault(delegate(EDocumentRecord x){return x.Id==Convert.ToString(grid.CurrentRow.Cells[0].Value);});}
  public void Preview(){EDocumentRecord x=selected();if(x!=null)MessageBox.Show(BusinessData.EDocumentPreview(x),"E-belge ön kontrol");}
  public void EditUbl(){EDocumentRecord x=selected();if(x!=null)app.UblPreparationEditor(x);}
  public void EditShipment(){EDocumentRecord x=selected();if(x!=null)app.EDocumentShipmentEditor(x.Id);}
  /// <summary>
  /// Setting "Hazır" is what makes a draft selectable in EDeliveryQueue.QueueDocument.
  /// </summary>
  public void MarkReady(){EDocumentRecord x=selected();if(x!=null&&app.Commit(new Action(delegate{app.data.SetEDocumentState(x.Id,"Hazır");})))app.EDocumentPage();}
  /// <summary>
  /// Asks for confirmation first, then only changes the draft state to "Vazgeçildi".
  /// </summary>
  public void MarkAbandoned(){EDocumentRecord x=selected();if(x==null)return;if(MessageBox.Show("Yalnız bu hazırlık taslağı kapatılır; satış/stok değişmez. Resmî fatura iptali yapılmaz.","Taslak",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;if(app.Commit(new Action(delegate{app.data.SetEDocumentState(x.Id,"Vazgeçildi");})))app.EDocumentPage();}
  /// <summary>
  /// The XML text comes from BusinessData.EDocumentExport and is written as UTF-8, with the record
  /// Id in the file name.
  /// </summary>
  public void Export(){EDocumentRecord x=selected();if(x==null)return;SaveFileDialog d=new SaveFileDialog{Filter="Hazırlık XML|*.xml",FileName="RESMI-DEGIL-"+x.Id+".xml"};using(d)if(d.ShowDialog(app)==DialogResult.OK)File.WriteAllText(d.FileName,BusinessData.EDocumentExport(x),System.Text.Encoding.UTF8);}
  /// <summary>
  /// Same sizing rule as the delivery queue but floored at 240, and the history grid and bar width
  /// follow it too.
  /// </summary>
  public void FitLayout(){int width=Math.Max(240,f.ClientSize.Width-f.Padding.Horizontal-30);grid.Width=width;history.Width=width;bar.MaximumSize=new Size(width,0);bar.Width=width;foreach(Label l in f.Controls.OfType<Label>())l.MaximumSize=new Size(width,0);bar.PerformLayout();}
  public void PanelResized(object sender,EventArgs e){fit();}
 }
 private sealed class EDocumentSettingsDialog{public Form dialog;public TextBox name,tax,office,address,city,district,given,family,provider;public App app;
  /// <summary>
  /// Replaces the whole EDocumentSettings object with trimmed field values, so nothing from the
  /// previous settings is kept.
  /// </summary>
  public void Save(){if(app.Commit(new Action(delegate{app.data.EDocumentSettings=new EDocumentSettings{GivenName=given.Text.Trim(),FamilyName=family.Text.Trim(),LegalName=name.Text.Trim(),TaxNumber=tax.Text.Trim(),TaxOffice=office.Text.Trim(),Address=address.Text.Trim(),City=city.Text.Trim(),District=district.Text.Trim(),ProviderName=provider.Text.Trim()};}))){dialog.Close();app.EDocumentPage();}}
 }
 private sealed class EDocumentCreateDialog{public KeyAndType<string,string>[] sources;public App app;public Form dialog;public ComboBox source,kind;
  /// <summary>
  /// source.SelectedIndex picks both the Key and the Type from the same sources entry.
  /// </summary>
  public void Create(){if(app.Commit(new Action(delegate{app.data.CreateEDocument(sources[source.SelectedIndex].Key,kind.Text,sources[source.SelectedIndex].Type);}))){dialog.Close();app.EDocumentPage();}}
 }
 private sealed class EDocumentShipmentDialog{public App app;public string id;public Form dialog;public TextBox address,vehicle,driver,given,family;public ComboBox profile,invoiceType;public DateTimePicker issued;public TextBox reference,referenceDate,driverFirst,driverLast,driverId,note,zeroCode,zeroReason;public DateTimePicker time;
  public bool Matches(EDocumentRecord x){return x.Id==id;}
  /// <summary>
  /// Single requires that the record with this id still exists inside the commit.
  /// </summary>
  public void Save(){if(app.Commit(new Action(delegate{EDocumentRecord r=app.data.EDocuments.Single(delegate(EDocumentRecord x){return x.Id==id;});r.ShipmentAddress=address.Text.Trim();r.Vehicle=vehicle.Text.Trim();r.Driver=driver.Text.Trim();
   // A new UblDraftMetadata with Format 1 replaces the previous Ubl object entirely.
   r.Ubl=new UblDraftMetadata{Format=1,Profile=profile.Text,InvoiceType=invoiceType.Text,IssueDate=issued.Value,ReferenceNumber=reference.Text.Trim(),ReferenceDate=referenceDate.Text.Trim(),DriverFirstName=driverFirst.Text.Trim(),DriverLastName=driverLast.Text.Trim(),DriverIdentity=driverId.Text.Trim()};
   // An unchecked time picker stores default(DateTime); a checked one is converted from local time
   // to UTC.
   r.BuyerGivenName=given.Text.Trim();r.BuyerFamilyName=family.Text.Trim();r.Note=note.Text.Trim();r.ZeroTaxCode=zeroCode.Text.Trim();r.ZeroTaxReason=zeroReason.Text.Trim();r.ShipmentUtc=time.Checked?time.Value.ToUniversalTime():default(DateTime);}))){dialog.Close();app.EDocumentPage();}}
 }
 private sealed class LabelFitter{public bool fitting;public Action fit;public FlowLayoutPanel panel;
  /// <summary>
  /// The fitting flag blocks re-entry, because PerformLayout can raise resize events that call fit
  /// again while a fit is in progress.
  /// </summary>
  public void Fit(){if(fitting)return;fitting=true;try{int width=Math.Max(250,panel.ClientSize.Width-panel.Padding.Horizontal-30);foreach(Label l in panel.Controls.OfType<Label>())l.MaximumSize=new Size(width,0);panel.PerformLayout();}finally{fitting=false;}}
  public void PanelResized(object sender,EventArgs e){fit();}
 }
 private sealed class FixedAssetActions{public DataGridView g;public App app;
  /// <summary>
  /// The asset Id is read from cell 0 of the current row.
  /// </summary>
  public void Depreciate(){if(g.CurrentRow==null)return;if(app.Commit(new Action(delegate{app.data.DepreciateAsset((string)g.CurrentRow.Cells[0].Value);})))app.FixedAssetsPage();}
  /// <summary>
  /// Picks the newest non-cancelled depreciation voucher of this asset by the highest AssetPeriod;
  /// e.g. periods 0, 1, 2 with 2 cancelled gives 1.
  /// </summary>
  public void CancelLastDepreciation(){if(g.CurrentRow==null)return;string id=(string)g.CurrentRow.Cells[0].Value;JournalVoucher v=app.data.Journals.Where(delegate(JournalVoucher x){return x.Asset==id&&x.AssetPeriod>=0&&!x.Cancelled;}).OrderByDescending(delegate(JournalVoucher x){return x.AssetPeriod;}).FirstOrDefault();
   if(v==null)MessageBox.Show("İptal edilecek amortisman yok.");else if(MessageBox.Show("Son ayın amortisman fişi iptal edilsin mi?","Amortisman",MessageBoxButtons.YesNo)==DialogResult.Yes&&app.Commit(new Action(delegate{app.data.CancelJournal(v.Id);})))app.FixedAssetsPage();}
  /// <summary>
  /// The message asks the user to cancel linked depreciation first; this method itself does not
  /// check that before calling CancelAsset.
  /// </summary>
  public void CancelAsset(){if(g.CurrentRow==null)return;if(MessageBox.Show("Edinim fişi ve demirbaş iptal edilecek. Önce bağlı amortismanları iptal edin.","Demirbaş iptali",MessageBoxButtons.YesNo)==DialogResult.Yes&&app.Commit(new Action(delegate{app.data.CancelAsset((string)g.CurrentRow.Cells[0].Value);})))app.FixedAssetsPage();}
  public void Export(){app.ExportGrid(g,"demirbaslar");}
 }
 private sealed class AssetAcquireDialog{public Form dialog;public TextBox name;public NumericUpDown cost;public TurkishDateTimePicker acquired,start;public NumericUpDown months;public ComboBox asset,accumulated,expense,offset,party,center;public App app;
  /// <summary>
  /// A party key is passed only when the offset account is BusinessData.Payables, and an empty
  /// center key becomes null.
  /// </summary>
  public void Save(){if(app.Commit(new Action(delegate{app.data.AcquireAsset(name.Text.Trim(),cost.Value,acquired.Value.Date,start.Value.Date,(int)months.Value,asset.Text,accumulated.Text,expense.Text,offset.Text,offset.Text==BusinessData.Payables?app.Key(party):null,string.IsNullOrEmpty(app.Key(center))?null:app.Key(center));}))){dialog.Close();app.FixedAssetsPage();}}
 }
 /// <summary>
 /// Predicate matching a finance card to the ledger account with the same Id.
 /// </summary>
 private sealed class LedgerCardMatch{public LedgerAccount x;public bool Matches(FinanceCard c){return c.Id==x.Id;}}
 private sealed class JournalActions{public DataGridView vouchers;public App app;
  /// <summary>
  /// First throws if the voucher Id in cell 0 is not among app.data.Journals.
  /// </summary>
  public void ShowVoucher(){if(vouchers.CurrentRow==null)return;JournalVoucher v=app.data.Journals.First(delegate(JournalVoucher x){return x.Id==(string)vouchers.CurrentRow.Cells[0].Value;});FlowLayoutPanel page=app.Page("Fiş / "+v.Number);
   // Each line shows its original currency amounts next to the TL amounts.
   DataGridView lines=app.Table(new[]{"Hesap","Cari","Merkez","Döviz","Kur","Borç","Alacak","TL borç","TL alacak"},320);foreach(JournalLine l in v.Lines)lines.Rows.Add(l.Account,l.Party,l.Center,l.Currency,l.Rate,l.Debit,l.Credit,l.TryDebit,l.TryCredit);
   page.Controls.Add(lines);page.Controls.Add(app.L(v.Note??"",11));page.Controls.Add(app.Btn("CSV dışa aktar",delegate{app.ExportGrid(lines,"muhasebe-fisi");},false));}
  /// <summary>
  /// The undo runs inside Commit, and the accounting page is rebuilt only if the commit succeeds.
  /// </summary>
  public void CancelVoucher(){if(vouchers.CurrentRow==null)return;if(MessageBox.Show("Fişin defter/cari/kasa etkisi geri alınacak; geçmiş korunacak. Devam?","Fiş iptali",MessageBoxButtons.YesNo)==DialogResult.Yes&&app.Commit(new Action(delegate{app.data.CancelJournal((string)vouchers.CurrentRow.Cells[0].Value);})))app.AccountingPage();}
 }
 private sealed class CostCenterDialog{public Form dialog;public TextBox name;public App app;
  /// <summary>
  /// The cost center name is trimmed before it is stored.
  /// </summary>
  public void Save(){if(app.Commit(new Action(delegate{app.data.AddCostCenter(name.Text.Trim());}))){dialog.Close();app.AccountingPage();}}
 }
 private sealed class LedgerAccountDialog{public Form dialog;public TextBox code,name;public ComboBox classification;public App app;
  /// <summary>
  /// Code and name are trimmed; the classification is passed as displayed in the combo.
  /// </summary>
  public void Save(){if(app.Commit(new Action(delegate{app.data.AddLedgerAccount(code.Text.Trim(),name.Text.Trim(),classification.Text);}))){dialog.Close();app.AccountingPage();}}
 }
}
