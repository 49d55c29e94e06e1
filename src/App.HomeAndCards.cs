/*
 * Builds the home and navigation surfaces, the price and income/expense list pages, an
 * income/expense editor, a capacity calendar editor with scenario file save and open, and the
 * tabbed card editor used for party cards. Card windows are put together with CardWindow and
 * CardTabs, then one CardTab per page. Cell-based helpers fill each page's two-column grid in the
 * order they are called. Most save handlers branch on remote: when it is null, a local scope
 * object's Save runs. Otherwise the remote client is called and LoadRemote reloads data before the
 * screen is rebuilt.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form
{
  /// <summary>
  /// Shows the printer, template size and counts, plus a list of the planned pages. Returns true
  /// only when the send button closed the dialog.
  /// </summary>
  private bool ConfirmBatchLabels(Form parent, ProductLabelBatchPlan plan, ProductLabelTemplate template)
  {
    using(Form d=new Form(){Text="Toplu etiket baskısını onaylayın",Size=new Size(820,560),
      StartPosition=FormStartPosition.CenterParent,Font=this.Font})
    {
      TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16)};
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute,100)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute,55)); d.Controls.Add(layout);
      layout.Controls.Add(new Label{Text="Yazıcı: "+(string.IsNullOrEmpty(template.Printer)?"SEÇİLMEDİ":template.Printer)+
        "\nŞablon: "+template.Width+" × "+template.Height+" mm\n"+plan.ProductCount+" ürün / "+plan.TotalCopies+" etiket. Tam listeyi kontrol edin.",Dock=DockStyle.Fill},0,0);
      ListBox list=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true}; int i=0;
      // Walks pages 0 to TotalCopies-1 and folds runs of adjacent pages with the same barcode and
      // name into one line. Example: pages A, A, B, A give "A 2 adet", "B 1 adet", "A 1 adet". A
      // repeat that is not adjacent gets its own line.
      while(i<plan.TotalCopies)
      {
        ProductLabelContent p=plan.PageAt(i); int count=1;
        while(i+count<plan.TotalCopies)
        {
          ProductLabelContent next=plan.PageAt(i+count);
          if(next.Barcode!=p.Barcode || next.Name!=p.Name) break;
          count++;
        }
        list.Items.Add(p.Name+"  |  "+p.Barcode+"  |  "+count+" adet");
        i+=count;
      }
      layout.Controls.Add(list,0,1);
      FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};
      // Setting DialogResult on a modal form closes it, so neither button needs an explicit Close.
      buttons.Controls.Add(Btn("Yazdırma kuyruğuna gönder",delegate(){d.DialogResult=DialogResult.OK;},true));
      buttons.Controls.Add(Btn("Vazgeç",delegate(){d.DialogResult=DialogResult.Cancel;},false));
      // Controls[1] is the cancel button because it was added second, so Escape cancels.
      layout.Controls.Add(buttons,0,2); d.CancelButton=buttons.Controls[1] as Button;
      return d.ShowDialog(parent)==DialogResult.OK;
    }
  }
  /// <summary>
  /// Routes by role. A technician goes to Service and a remote "Muhasebe" user to AccountingPage.
  /// Everyone else gets StartWorkspace, and the technician check is made first.
  /// </summary>
  private void ProHome(){ if(IsTechnician) Service(); else if(remote!=null&&remote.Role=="Muhasebe") AccountingPage(); else StartWorkspace(); }
  /// <summary>
  /// Keeps only the control-host items in the tool strip and drops all other items before the fixed
  /// shortcut set is added again.
  /// </summary>
  private void CompactTools(){ ToolStripControlHost[] kept=tools.Items.OfType<ToolStripControlHost>().ToArray(); tools.Items.Clear(); foreach(ToolStripControlHost h in kept)tools.Items.Add(h);
    Tool("Başlangıç",delegate(){Navigate("Başlangıç");});
    Tool("＋ Yeni ürün",delegate(){ItemEditor(null,false);});
    Tool("Fiyat listesi",delegate(){Navigate("Stok fiyat listesi");});
    Tool("Müşteriler",delegate(){Navigate("Cari hesaplar");});
    Tool("Yeni satış",delegate(){Navigate("Barkodlu satış");});
    Tool("Nasıl kullanılır?",delegate(){GuidedHelp();});
    Tool("Yenile",delegate(){RefreshCurrent();});
    // Closes the selected tab only when tabs is a WorkspaceTabs. Otherwise the button does
    // nothing.
    Tool("Sekmeyi kapat",delegate(){WorkspaceTabs tw=tabs as WorkspaceTabs;if(tw!=null)tw.ClosePage(tw.SelectedTab);});
  }
  private void LegacyStartWorkspace()
  {
    FlowLayoutPanel p=Page("Başlangıç");
    InstallDailyHomeSummary(p);
    p.Controls.Add(L("",23));
    p.Controls.Add(L("",12));
    // 3 columns by 2 rows of equal share for the six shortcut buttons.
    TableLayoutPanel quick=new TableLayoutPanel{Width=980,Height=300,ColumnCount=3,RowCount=2}; for(int i=0;i<3;i++)quick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33f)); for(int i=0;i<2;i++)quick.RowStyles.Add(new RowStyle(SizeType.Percent,50));
    string[] actions={ "ÜRÜN EKLE\nAdı, barkodu, durumu, fiyatı ve KDV'si","FİYAT LİSTESİ\nÜrün ve durum fiyatlarını gör","MÜŞTERİ EKLE\nİsim, iletişim ve hesap bilgileri","SATIŞ YAP\nÜrünleri seç, toplamı gör, satışı kaydet","TAHSİLAT / ÖDEME\nMüşteriden para al veya ödeme kaydet","GELİR / GİDER\nDiğer işletme gelir ve giderlerini kaydet"};
    // Works as a parallel array to actions: label i is paired with handler i, so the two must keep
    // the same order and length.
    Action[] quickActions={ new Action(delegate(){ItemEditor(null,false);}),new Action(PriceList),new Action(delegate(){PartyEditor(null,false);}),new Action(Sale),new Action(delegate(){Register("Kasa hareketleri");}),new Action(IncomeExpense)};
    // Button i is placed at column i%3 and row i/3. Example: i=4 lands at column 1, row 1. Buttons
    // 0 and 3 get the emphasized style through the third argument.
    for(int i=0;i<actions.Length;i++){Button b=Btn(actions[i],quickActions[i],i==0||i==3);b.Dock=DockStyle.Fill;b.AutoSize=false;b.Margin=new Padding(6);b.Font=new Font("Segoe UI Semibold",11);quick.Controls.Add(b,i%3,i/3);}
    p.Controls.Add(quick);
    // This local tools is a plain panel that hides the tool strip field of the same name inside
    // this method.
    FlowLayoutPanel tools=new FlowLayoutPanel{Width=1000,Height=70};tools.Controls.Add(Btn("Cari hesaplar",new Action(Customers),false));tools.Controls.Add(Btn("Stok listesi",new Action(ProStock),false));tools.Controls.Add(Btn("KDV hesapla",new Action(TaxCalculator),false));tools.Controls.Add(Btn("Raporlar",new Action(LiveReports),false));
    // The year-end button appears only for the "Yönetici" and "Muhasebe" trade roles.
    if(CurrentTradeRole=="Yönetici"||CurrentTradeRole=="Muhasebe")tools.Controls.Add(Btn("Yıl sonu ve zekât",new Action(AnnualReviewPage),false));
    tools.Controls.Add(Btn("Yazıcı ayarları",new Action(Devices),false));p.Controls.Add(tools);p.Controls.Add(L("",10));
  }
  /// <summary>
  /// Fills a price grid from data.ItemCards, using the lowercased search text and the "Tüm" filter,
  /// and fills it again on every keystroke.
  /// </summary>
  private void PriceList(){FlowLayoutPanel p=Page("Stok fiyat listesi");p.Controls.Add(L("",11));
    TextBox search=Input("");search.Width=600;p.Controls.Add(search);
    DataGridView g=Table(new string[]{"Kod","Ürün","Durum","Geçerli fiyat","KDV %","Fiyat türü","KDV dahil toplam","Sıfır","İkinci el","Yenilenmiş","Arızalı"},340);
    // The current price column shows Min(c.Sale), and each condition column comes from StatePrice
    // for that condition. The VAT-included total column is always left empty.
    Action fill=delegate(){g.Rows.Clear();foreach(StockCard c in data.ItemCards((search.Text??"").ToLowerInvariant(),"Tüm"))g.Rows.Add(c.ItemCode,c.ItemName,c.State,Min(c.Sale).ToString("N2")+" ₺",c.TaxRate.ToString("N0"),c.PriceLabel(),"",StatePrice("Sıfır",c.New).ToString("N2"),StatePrice("İkinci el",c.UsedA).ToString("N2"),StatePrice("Yenilenmiş",c.Refurb).ToString("N2"),StatePrice("Arızalı",c.Defective).ToString("N2"));};
    search.TextChanged+=delegate(object s,EventArgs x){fill();};fill();p.Controls.Add(g);
    p.Controls.Add(Btn("Seçili ürünün fiyatlarını düzenle",delegate(){if(g.CurrentRow!=null)Edit();else ShowSelectionNeeded("Fiyatını düzenlemek istediğiniz ürünü listeden seçin.");},true));p.Controls.Add(Btn("Yeni ürün ekle",delegate(){ItemEditor(null,false);},false));p.Controls.Add(Btn("CSV dışa aktar",delegate(){ExportGrid(g,"stok-fiyat-listesi");},false));
  }
  /// <summary>
  /// Two date pickers default to the span from one month ago to today. In local mode, filling and
  /// cancelling go to IncomeExpenseListScope, while remote mode filters
  /// data.OtherFinanceTransactions inline.
  /// </summary>
  private void IncomeExpense()
  {
    FlowLayoutPanel p=Page("Gelir / gider");
    p.Controls.Add(Btn("Yıl sonu ve zekât hesabı",delegate(){AnnualReviewPage();},true));
    p.Controls.Add(L("",12));
    TurkishDateTimePicker s=new TurkishDateTimePicker{Width=200,Value=DateTime.Today.AddMonths(-1)},e=new TurkishDateTimePicker{Width=200,Value=DateTime.Today};
    FlowLayoutPanel h=new FlowLayoutPanel{Width=1000,Height=45};h.Controls.Add(s);h.Controls.Add(e);p.Controls.Add(h);
    DataGridView g=Table(new string[]{"Kayıt","Tarih","Tür","Tutar","Açıklama"},300);
    Label sum=L("",18);IncomeExpenseListScope local=remote==null?new IncomeExpenseListScope{start=s,end=e,g=g,sum=sum,owner=this}:null;
    // Remote fill keeps entries dated between the pickers' dates, both ends included. "Gelir"
    // counts as positive and any other kind as negative. Example: income 100 and expense 30 show
    // Net 70,00 ₺.
    Action fill=local!=null?(Action)local.Fill:delegate(){g.Rows.Clear();decimal net=0;foreach(OtherFinanceTransaction t in data.OtherFinanceTransactions){if(t.Date<s.Value.Date||t.Date>e.Value.Date)continue;bool income=t.Kind=="Gelir";net+=income?t.Amount:-t.Amount;g.Rows.Add(t.Id,t.Date.ToString("yyyy-MM-dd"),t.Kind,t.Amount.ToString("N2")+" ₺",t.Description);}sum.Text="Net: "+net.ToString("N2")+" ₺  (gelir pozitif, gider negatif)";};
    // Both pickers fill the grid again on change, and fill runs once after the grid and total
    // label are added.
    s.ValueChanged+=delegate(object a,EventArgs b){fill();};e.ValueChanged+=delegate(object a,EventArgs b){fill();};p.Controls.Add(g);p.Controls.Add(sum);fill();
    FlowLayoutPanel actions=new FlowLayoutPanel{Width=1000,Height=65};
    actions.Controls.Add(Btn("Gelir ekle",new Action(delegate(){IncomeEditor("Gelir");}),true));
    actions.Controls.Add(Btn("Gider ekle",new Action(delegate(){IncomeEditor("Gider");}),false));
    // Cancelling the selected row goes to the local scope when there is one, and to RemoveOther
    // otherwise.
    actions.Controls.Add(Btn("Seçili kaydı iptal et",new Action(delegate(){if(local!=null)local.CancelSelected();else RemoveOther(g);}),false));p.Controls.Add(actions);p.Controls.Add(L("",10));
  }
  private void IncomeEditor(string kind)
  {
    using(Form d=Editor(kind+" kaydı"))
    {
      FlowLayoutPanel p=Flow(d,true);
      p.Controls.Add(L(kind+" ekle",22));
      // MaxDate is today, so the picker refuses future document dates.
      TurkishDateTimePicker when=new TurkishDateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",MaxDate=DateTime.Today,Value=DateTime.Today,Width=300};
      p.Controls.Add(when);
      ComboBox account=Select(p,"Ödemenin yapıldığı hesap",FinanceOptions("Nakit/banka"));
      NumericUpDown amount=Number(p,"Tutar (₺)",0,0,1000000000);
      TextBox note=Field(p,"Açıklama *","");
      // The duplicate check throws when a record of the same kind, with the same selected account,
      // amount, trimmed description and date, was recorded within 2 minutes of now. With no
      // account selected it never matches. In remote mode a missing account defaults to
      // "Nakit/banka", and after saving the page is reloaded and rebuilt.
      p.Controls.Add(Btn("Kaydet",delegate(){try{DateTime documentDate=when.Date("Tarih");List<OtherFinanceTransaction> rows=data.OtherFinanceTransactions;string selected=account.SelectedItem==null?null:Key(account);foreach(OtherFinanceTransaction existing in rows)if(existing.Kind==kind&&selected!=null&&existing.Account==selected&&existing.Amount==amount.Value&&existing.Description==note.Text.Trim()&&existing.Date.Date==documentDate.Date&&Math.Abs((DateTime.Now-existing.RecordedAt).TotalMinutes)<2)throw new ArgumentException("Aynı tarih, hesap, tutar ve açıklamaya sahip aynı "+kind.ToLowerInvariant()+" hareketi zaten bulunuyor. Çift giriş önlendi.");if(remote==null){new IncomeExpenseEditorScope{dialog=new IncomeExpenseDialog{d=d},context=new IncomeExpenseContext{owner=this,kind=kind},date=when,account=account,amount=amount,note=note}.Save();return;}remote?.ReplaceOtherFinance(new OtherFinanceInput{Kind=kind,Account=selected==null?"Nakit/banka":selected,AccountId="",Description=note.Text.Trim(),DocumentDate=documentDate,Amount=amount.Value});d.DialogResult=DialogResult.OK;LoadRemote();IncomeExpense();}catch(Exception ex){System.Windows.Forms.MessageBox.Show(ex.Message,"Gelir / gider");}},true));
      d.ShowDialog(this);
    }
  }
  private void ScreenHelp(string name)
  {
    // Picks the help text by exact screen name first, then by any name that contains "belge".
    // Everything else gets the general start-screen text.
    string text=name=="Stok ve ürünler"?"1. Yeni ürün'e basın.\n2. Genel bilgilerde ad ve barkod girin.\n3. Fiyat bilgilerinde durum fiyatları ve KDV'yi belirleyin.\n4. Depo/stok sekmesinde açılış miktarını girip kaydedin.":
      name=="Cari hesaplar"?"1. Yeni cari ile müşterinizi ekleyin.\n2. Müşteriyi seçip Hesap ekstresi ile hareketleri görün.\n3. Borç satıştan, tahsilat Kasa hareketlerinden oluşur.":
      name.Contains("belge")?"1. Yeni işlem ile belgeyi açın.\n2. Cari ve depoyu seçin.\n3. Ürün satırları ekleyin; fiyat, indirim ve KDV'yi kontrol edin.\n4. Belgeyi kaydedin. Açık hesabı tahsilat/ödeme ile kapatın.":"Başlangıç ekranından yapmak istediğiniz işlemi seçin.\nÜrün ve müşteri kartlarını oluşturduktan sonra satış ve ödeme işlemlerine geçin.\nYenile düğmesi açık ekranın güncel verilerini getirir.";
    MessageBox.Show(text,"Nasıl kullanılır? / "+name);
  }
  /// <summary>
  /// Edits a cloned copy of the overrides. target changes only through apply, so closing the window
  /// any other way discards the edits.
  /// </summary>
  private void EditCapacityCalendar(List<CapacityOverride> target,DateTime start,DateTime end)
  {
    using(Form window=new Form{Text="İş merkezi günlük takvimi",Width=800,Height=620,StartPosition=FormStartPosition.CenterParent})
    {
      FlowLayoutPanel layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};window.Controls.Add(layout);
      layout.Controls.Add(new Label{Text="Günlük kullanılabilir süre: tatil / bakım için 0 dakika. Bu ayar yalnız mevcut deneme planında kullanılır.",Width=740,Height=45});
      ComboBox center=new ComboBox{Width=400,DropDownStyle=ComboBoxStyle.DropDownList};
      // Work centers come from jobs that are not cancelled and have no group. A blank center
      // becomes "Atanmamış". Duplicates are merged case-insensitively under tr-TR before the list
      // is sorted.
      string[] centers=data.ProductionJobs.Where(j=>!j.Cancelled&&string.IsNullOrEmpty(j.Group)).Select(j=>string.IsNullOrWhiteSpace(j.Center)?"Atanmamış":j.Center.Trim()).Distinct(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),true)).OrderBy(x=>x).ToArray();center.Items.AddRange(centers);if(centers.Length>0)center.SelectedIndex=0;layout.Controls.Add(center);
      TurkishDateTimePicker date=new TurkishDateTimePicker{Width=220,Value=start};layout.Controls.Add(date);
      // 0 to 1440 minutes covers one full day, and 0 marks a holiday or maintenance day.
      NumericUpDown minutes=new NumericUpDown{Width=220,Minimum=0,Maximum=1440,DecimalPlaces=2,Value=0};layout.Controls.Add(minutes);
      List<CapacityOverride> rows=WireJson.Clone<List<CapacityOverride>>(target);DataGridView grid=Table(new string[]{"İş merkezi","Tarih","Kullanılabilir dakika"},260);grid.Width=740;layout.Controls.Add(grid);
      Action refresh=delegate(){grid.Rows.Clear();foreach(CapacityOverride o in rows.OrderBy(x=>x.Date).ThenBy(x=>x.Center))grid.Rows.Add(o.Center,o.Date.ToString("dd.MM.yyyy"),o.AvailableMinutes.ToString("N2"));};refresh();
      Label status=new Label{Width=740,Height=45};layout.Controls.Add(status);
      // Any override with the same center and date is removed before the new one is added, so this
      // dialog keeps at most one entry per center and day.
      Button add=new Button{Text="Günü ekle / güncelle",Width=220,Height=35};layout.Controls.Add(add);add.Click+=delegate(object a,EventArgs b){try{CapacityOverride o=new CapacityOverride();o.Center=center.Text;o.Date=date.Date("Kapasite günü");o.AvailableMinutes=minutes.Value;rows.RemoveAll(x=>x.Center==o.Center&&x.Date==o.Date);rows.Add(o);refresh();status.ForeColor=AppColors.Primary;status.Text="Plana dönüldü. Bu tarihi kullanmak için Senaryoyu uygula'ya basın.";}catch(Exception ex){ShowOperationProblem(ex.Message,"Kapasite takvimi",false);}};
      // The grid holds display text, so rows are matched by center and by the date formatted
      // exactly as the grid shows it.
      Button remove=new Button{Text="Seçilen günü kaldır",Width=220,Height=35};layout.Controls.Add(remove);remove.Click+=delegate(object a,EventArgs b){foreach(DataGridViewRow row in grid.SelectedRows){string rowCenter=Convert.ToString(row.Cells[0].Value),rowDate=Convert.ToString(row.Cells[1].Value);rows.RemoveAll(x=>x.Center==rowCenter&&x.Date.ToString("dd.MM.yyyy")==rowDate);}refresh();};
      // Replaces target's contents with the edited rows, and the DialogResult closes the window.
      Button apply=new Button{Text="Bu senaryoya uygula",Width=220,Height=35};layout.Controls.Add(apply);apply.Click+=delegate(object a,EventArgs b){try{target.Clear();target.AddRange(rows);window.DialogResult=DialogResult.OK;}catch(Exception ex){ShowOperationProblem(ex.Message,"Kapasite takvimi",false);}};
      window.ShowDialog(this);
    }
  }
  private string CapacityScenarioScope()
  {
    // The scope string ties scenario files to their data source: the full data file path locally,
    // or the server fingerprint and tenant remotely.
    return remote==null?"local|"+Path.GetFullPath(dataFile):"server|"+remote.Profile.Fingerprint+"|"+remote.Profile.Tenant;
  }
  private void SaveCapacityScenario(CapacityRequest request)
  {
    try
    {
      CapacityScenarioFile.Authorize(CurrentTradeRole);
      // Role authorization comes first, then remote data is reloaded before the save dialog, so
      // the file is built from current records.
      if(remote!=null)LoadRemote();
      using(SaveFileDialog save=new SaveFileDialog{Filter="Kapasite senaryosu|*.kapasite.json",FileName="Kapasite-"+DateTime.Today.ToString("yyyyMMdd")+".kapasite.json",OverwritePrompt=true})
        if(save.ShowDialog(this)==DialogResult.OK)
        {
          CapacityScenarioFile.Save(save.FileName,data,request,CapacityScenarioScope(),CurrentTradeRole);
          MessageBox.Show("Tahminler ve günlük takvim istisnaları kaydedildi. Bu dosya işletme yedeği veya kesinleşmiş iş emri değildir.","Kapasite senaryosu");
        }
    }catch(Exception ex){ShowOperationProblem(ex.Message,"Kapasite senaryosu kaydetme",false);}
  }
  private void OpenCapacityScenario()
  {
    try
    {
      CapacityScenarioFile.Authorize(CurrentTradeRole);
      using(OpenFileDialog open=new OpenFileDialog{Filter="Kapasite senaryosu|*.kapasite.json|JSON|*.json",CheckFileExists=true})
        if(open.ShowDialog(this)==DialogResult.OK)
        {
          // The reload happens after a file is chosen and before Read checks it against data and
          // scope.
          if(remote!=null)LoadRemote();
          CapacityRequest request=CapacityScenarioFile.Read(open.FileName,data,CapacityScenarioScope(),CurrentTradeRole);
          ShowCapacityPlan(request);
        }
    }catch(Exception ex){ShowOperationProblem(ex.Message,"Kapasite senaryosu açma",false);}
  }
  private Form CardWindow(string caption){return new Form{Text=caption,Size=new Size(980,680),MinimumSize=new Size(900,620),StartPosition=FormStartPosition.CenterParent,BackColor=bg,Font=this.Font};}
  /// <summary>
  /// Adds tabs, actions and title in that order. WinForms docks the last-added control first, so
  /// the title sits at the top, the action bar below it, and the tabs fill what is left.
  /// </summary>
  private TabControl CardTabs(Form d,string caption,out FlowLayoutPanel actions)
  {
    EditorKeys(d);
    Label title=new Label{Text=caption,Dock=DockStyle.Top,Height=68,Padding=new Padding(24,17,0,0),Font=new Font("Segoe UI Semibold",20),ForeColor=ink,BackColor=bg};
    actions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=58,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(12,8,12,0),BackColor=Color.White};
    TabControl tabs=new TabControl{Dock=DockStyle.Fill,Padding=new Point(24,12),Font=this.Font}; d.Controls.Add(tabs);d.Controls.Add(actions);d.Controls.Add(title);return tabs;
  }
  private TableLayoutPanel CardTab(TabControl tabs,string caption)
  {
    // Each tab holds a two-column table of equal width that scrolls when its cells run past the
    // page.
    TabPage p=new TabPage(caption){BackColor=bg,Padding=new Padding(18)}; tabs.TabPages.Add(p);
    TableLayoutPanel t=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new Padding(8)};
    t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));p.Controls.Add(t);return t;
  }
  private void Cell(TableLayoutPanel table,string caption,Control input,bool wide=false)
  {
    // The position comes from how many cells the table already holds. Call i lands at row i/2 and
    // column i%2, and 72-pixel rows are added as needed. Example: the fifth call (i=4) goes to row
    // 2, column 0.
    int i=table.Controls.Count, r=i/2,c=i%2;
    while(table.RowStyles.Count<=r)table.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
    WorkspaceSurface cell=new WorkspaceSurface{Dock=DockStyle.Fill,Padding=new Padding(9,6,9,6),Margin=new Padding(5),BackColor=Color.White};
    Label lab=new Label{Text=caption,Dock=DockStyle.Top,Height=24,ForeColor=Color.FromArgb(95,111,140)};
    // The input is added before the label, so the label is docked first at the top and the input
    // sits below it.
    input.Dock=DockStyle.Top; cell.Controls.Add(input);cell.Controls.Add(lab);table.Controls.Add(cell,c,r);
  }
  private TextBox CardText(TableLayoutPanel table,string caption,string value)
  {
    TextBox box=new TextBox{Text=value??"",Font=new Font("Segoe UI",11),MaxLength=250}; Cell(table,caption,box);return box;
  }
  private ComboBox CardChoice(TableLayoutPanel table,string caption,string[] choices,string value)
  {
    // If value is not one of the choices, the first choice is selected.
    ComboBox box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};box.Items.AddRange(choices);box.SelectedItem=value;if(box.SelectedIndex<0&&box.Items.Count>0)box.SelectedIndex=0;Cell(table,caption,box);return box;
  }
  private NumericUpDown CardNumber(TableLayoutPanel table,string caption,decimal value,decimal max)
  {
    // The value is clamped to 0..max because setting NumericUpDown.Value out of range throws.
    NumericUpDown box=new NumericUpDown{Minimum=0,Maximum=max,DecimalPlaces=2,Value=Math.Min(max,Math.Max(0,value)),ThousandsSeparator=true};Cell(table,caption,box);return box;
  }
  private TextBox MemoTab(TabControl tabs,string caption,string value)
  {
    TabPage page=new TabPage(caption){BackColor=bg,Padding=new Padding(24)};tabs.TabPages.Add(page);
    TextBox box=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Text=value??"",Dock=DockStyle.Fill,MaxLength=4000,Font=new Font("Segoe UI",11)};page.Controls.Add(box);return box;
  }
  /// <summary>
  /// Opens the party card editor. If SelectExistingEditor reports an editor with the same caption,
  /// it is reused and nothing new is built. New cards with stay set are reopened blank after each
  /// save so the next card can be entered.
  /// </summary>
  private void PartyEditor(PartyCard p,bool stay=false)
  {
    string caption=p==null?"Yeni müşteri":"Cari · "+p.Name;
    if(SelectExistingEditor(caption))return;
    Form d=CardWindow(p==null?"Yeni cari kart":"Cari kart / "+p.Name);FlowLayoutPanel actions;TabControl tabs=CardTabs(d,p==null?"Yeni müşteri ekle":"Cari hesabı düzenle",out actions);
    // For new cards the id box holds only placeholder text. The id is sent only to UpdateParty for
    // existing cards.
    TableLayoutPanel general=CardTab(tabs,"Genel bilgiler");TextBox id=CardText(general,"Cari kodu",p==null?"Kayıtta otomatik oluşur":p.Id);id.ReadOnly=true;
    TextBox name=CardText(general,"Unvan / ad soyad *",p==null?"":p.Name);ComboBox type=CardChoice(general,"Hesap türü",new string[]{"Müşteri","Tedarikçi","Müşteri ve tedarikçi"},p==null?"Müşteri":p.Type);
    TextBox group=CardText(general,"Cari grubu",p==null?"":p.GroupName);TextBox contact=CardText(general,"Yetkili kişi",p==null?"":p.Contact);
    // The balance is computed from transactions with data.PartyBalance and shown read-only. New
    // cards show zero.
    TextBox balance=CardText(general,"Hareketlerden hesaplanan net bakiye",p==null?"0,00 ₺":data.PartyBalance(p.Id).ToString("N2")+" ₺");balance.ReadOnly=true;
    TableLayoutPanel communication=CardTab(tabs,"İletişim / adres");TextBox phone=CardText(communication,"Telefon",p==null?"":p.Phone);TextBox email=CardText(communication,"E-posta",p==null?"":p.Email);
    TextBox city=CardText(communication,"İl",p==null?"":p.City);TextBox district=CardText(communication,"İlçe",p==null?"":p.District);TextBox address=CardText(communication,"Adres",p==null?"":p.Address);
    TableLayoutPanel legal=CardTab(tabs,"Ticari bilgiler");TextBox office=CardText(legal,"Vergi dairesi (bilgi alanı)",p==null?"":p.TaxOffice);TextBox tax=CardText(legal,"Vergi / kimlik no (bilgi alanı)",p==null?"":p.TaxNumber);
    NumericUpDown limit=CardNumber(legal,"Takip amaçlı cari limit (₺)",p==null?0:p.CreditLimit,1000000000);
    TextBox currency=CardText(legal,"Para birimi","TRY / Türk lirası");currency.ReadOnly=true;
    TextBox limitStatus=CardText(legal,"Limit durumu","Limit yalnızca bilgi amaçlıdır; satış engeli uygulanmaz.");limitStatus.ReadOnly=true;
    TextBox notes=MemoTab(tabs,"Notlar",p==null?"":p.Notes);
    actions.Controls.Add(Btn("Vazgeç",delegate(){d.Close();},false));
    actions.Controls.Add(Btn("Kaydet",delegate(){try{
      // Local saves go to PartyEditorScope, which receives every field and the stay flag and
      // handles closing itself.
      if(remote==null){new PartyEditorScope{d=d,tabs=tabs,name=name,contact=contact,phone=phone,email=email,city=city,district=district,address=address,office=office,tax=tax,notes=notes,type=type,group=group,limit=limit,owner=this,p=p,stay=stay}.Save();return;}
      if(p==null)remote.AddParty(name.Text,type.Text,group.Text,contact.Text,phone.Text,email.Text,address.Text,office.Text,tax.Text,city.Text,district.Text,notes.Text,limit.Value);
      else remote.UpdateParty(id.Text,name.Text,type.Text,group.Text,contact.Text,phone.Text,email.Text,address.Text,office.Text,tax.Text,city.Text,district.Text,notes.Text,limit.Value);
      // Reloads remote data after the add or update, so a reopened editor or list sees the saved
      // card.
      LoadRemote();
      if(stay&&p==null){MessageBox.Show("Cari kartı kaydedildi.","Cari");d.Dispose();PartyEditor(null,true);}
      else{d.DialogResult=DialogResult.OK;d.Close();}}catch(Exception ex){MessageBox.Show("Kaydedilmedi: "+ex.Message);}},true));ApplyProfessionalEditor(d);ShowWorkspaceEditor(d,caption);
  }
}
