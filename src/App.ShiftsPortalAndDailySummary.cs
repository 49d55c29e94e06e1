/*
 * Holds the form's code for counting and closing cash shifts, for opening a shift, for sizing the
 * login panel, for the customer portal sharing dialog and for the daily summary views. The shift
 * dialogs write through Commit and rebuild the shift page with ShiftPage only when Commit
 * succeeds. PortalShareSession keeps one dialog's controls and sends portal requests through
 * remote.Require on a worker thread, while a working flag blocks overlapping requests. The summary
 * classes rebuild their text from DailyOverview.Build when timer ticks, resize events or
 * DailySummaryChanged call their fill, size or render delegates. Each Detach unhooks those
 * handlers again.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class App:Form{
 #region Cash shifts
 /// <summary>
 /// Does nothing when the grid has no current row. The shift id is read from the first cell as a
 /// string.
 /// </summary>
 void CountAndCloseShift(DataGridView grid){
  if(grid.CurrentRow==null)return;
  string id=(string)grid.CurrentRow.Cells[0].Value;
  using(var d=Editor("Kasa sayımı")){
   var flow=Flow(d,true);
   // The expected cash is computed once, when the dialog is built, and is not refreshed while the
   // dialog stays open.
   flow.Controls.Add(L("Beklenen nakit: "+data.ShiftExpected(id).ToString("N2")+" ₺",18));
   var amount=Number(flow,"Fiziksel sayılan nakit",0,0,1000000000);
   flow.Controls.Add(L("",10));
   flow.Controls.Add(Btn("Sayımı kaydet ve vardiyayı kapat",delegate{
    // The dialog closes and the shift page is rebuilt only when Commit returns true. Otherwise the
    // dialog stays open so the count can be corrected and saved again.
    if(Commit(delegate{data.CloseShift(id,amount.Value);})){d.Close();ShiftPage();}
   },true));
   d.ShowDialog(this);
  }
 }
 void ExportShiftGrid(DataGridView grid){ExportGrid(grid,"kasa-vardiyalari");}
 /// <summary>
 /// A card belongs to a shift when its Id equals the shift's CashAccount.
 /// </summary>
 static bool IsShiftAccount(FinanceCard card,CashShift shift){return card.Id==shift.CashAccount;}
 void SaveOpenedShift(Form d,ComboBox cash,NumericUpDown amount){
  // The opener is the remote user's Name, or a fixed local-user label when there is no remote
  // connection. The cash account comes from the combo box through Key.
  if(Commit(delegate{data.OpenShift(remote==null?"Yerel kullanıcı":remote.Name,Key(cash),amount.Value);})){
   d.Close();
   ShiftPage();
  }
 }
 #endregion

 #region Shared UI helpers
 /// <summary>
 /// Sizes the panel's children to the panel width, with a floor of 360 pixels. For example, a
 /// client width of 500 and a horizontal padding of 40 give 500-40-24=436.
 /// </summary>
 static void FitLoginPanel(FlowLayoutPanel panel,Label[] labels,FlowLayoutPanel shortcuts){
  if(panel.IsDisposed)return;
  int width=Math.Max(360,panel.ClientSize.Width-panel.Padding.Horizontal-24);
  Label title=labels.FirstOrDefault();
  foreach(Control control in panel.Controls){
   // Text boxes, buttons, the first label (the title) and the shortcut panel take the full width.
   // Other labels wrap instead, because a MaximumSize height of 0 leaves the height unlimited.
   if(control is TextBox||control is Button||control==title||control==shortcuts)control.Width=width;
   var text=control as Label;
   if(text!=null&&text!=title)text.MaximumSize=new Size(width,0);
  }
  shortcuts.Width=width;
  foreach(Button button in shortcuts.Controls){
   button.AutoSize=false;
   button.MinimumSize=Size.Empty;
   // Places two buttons per row, 15 pixels apart. At a width of 436 each button is (436-15)/2=210.
   // AutoSize is turned off and MinimumSize is cleared first so this width holds.
   button.Width=(width-15)/2;
   button.Height=36;
  }
  // The settings control is looked up by name among the panel's direct children only. When it is
  // absent, that step is skipped.
  Control settings=panel.Controls.Cast<Control>().FirstOrDefault(x=>x.Name=="loginConnectionSettings");
  if(settings!=null){
   settings.MaximumSize=new Size(width,0);
   foreach(Control inner in settings.Controls){
    // The inner controls are kept 16 pixels narrower so they fit inside the settings container.
    if(inner is TextBox||inner is NumericUpDown)inner.Width=width-16;
    var text=inner as Label;
    if(text!=null)text.MaximumSize=new Size(width-16,0);
   }
  }
 }
 /// <summary>
 /// FormattedValue makes the CSV hold the text as the grid shows it. Convert.ToString turns a null
 /// value into an empty string.
 /// </summary>
 static string CsvCell(DataGridViewRow row,DataGridViewColumn column){return CsvFormat.Cell(Convert.ToString(row.Cells[column.Index].FormattedValue));}
 static bool IsOtherScreen(Screen screen,Screen primary){return screen.DeviceName!=primary.DeviceName;}
 static bool IsBasketProduct(BasketRow row,string id){return row.Product.Id==id;}
 #endregion

 #region Customer portal
 /// <summary>
 /// On success the API key box is cleared before the dialog closes. Any exception leaves the dialog
 /// open and shows the message.
 /// </summary>
 void SavePortalSettings(Form d,TextBox url,TextBox key,TextBox password,TextBox mfa){
  try{
   remote.Require(new ApiRequest{Op="portal-configure",Password=password.Text,MfaCode=mfa.Text,Portal=new PortalCommand{Url=url.Text.Trim(),ApiKey=key.Text.Trim()}});
   key.Clear();
   d.Close();
   MessageBox.Show("Portal ayarı kaydedildi. Henüz servis bilgisi gönderilmedi. Takip penceresini yeniden açıp seçili kaydı paylaşabilirsiniz.");
  }catch(Exception ex){
   ShowOperationProblem(ex.Message,"İşlem için yardım",false);
  }
 }

 /// <summary>
 /// Holds the state of one portal sharing dialog. Create, Update and Revoke go through the run
 /// delegate rather than calling Run directly.
 /// </summary>
 private sealed class PortalShareSession{
  public App owner;
  public string service;
  public Form dialog;
  public TextBox note;
  public NumericUpDown hours;
  public TextBox password;
  public TextBox mfa;
  public Label status;
  public TextBox link;
  public TextBox pin;
  public bool working;
  public string lastError="";
  public Action<string> run;

  /// <summary>
  /// The working flag is set only after the user confirms, so declining the prompt changes nothing.
  /// Any op other than create or update gets the revoke question.
  /// </summary>
  public async void Run(string op){
   if(working)return;
   string question=op=="portal-create"?"Seçili servisin açık bilgileri paylaşılacak. Varsa önceki bağlantı geçersiz olacak. Onaylıyor musunuz?":op=="portal-update"?"Güncel durum ve yazdığınız açık açıklama müşteriye gösterilecek. Onaylıyor musunuz?":"Müşterinin bu servise ait bağlantısı iptal edilecek. Onaylıyor musunuz?";
   if(MessageBox.Show(question,"Paylaşımı kontrol edin",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   working=true;
   lastError="";
   try{
    try{
     status.Text="Portal işlemi sürüyor…";
     var command=new ApiRequest{Op=op,ServiceId=service,Password=password.Text,MfaCode=mfa.Text,Portal=new PortalCommand{Note=note.Text,Hours=(int)hours.Value}};
     // Require runs on a worker thread. The await resumes on the UI thread, so the control updates
     // below stay on that thread.
     PortalResult result=await Task.Run(()=>owner.remote.Require(command).Portal);
     // If the dialog was closed during the request, the result is dropped without touching any
     // control. The finally block still clears working.
     if(dialog.IsDisposed)return;
     if(op=="portal-create"){
      link.Text=result.Link;
      pin.Text=result.Pin;
      // The PIN is shown only in the create branch.
      status.Text="Bağlantı hazır. Bitiş (UTC): "+result.ExpiresUtc+". Kodu bağlantıdan ayrı iletin. Kod sonradan alınamaz; kaybolursa yeni bağlantı oluşturun.";
     }else{
      status.Text=op=="portal-update"?"Güncel durum paylaşıldı. Müşteri ekranında son paylaşım zamanı görünür.":"Bağlantı iptal edildi.";
      // After a revoke the link and PIN boxes are empty, so CopyLink and CopyPin do nothing.
      if(op=="portal-revoke"){link.Clear();pin.Clear();}
     }
     // The MFA code is cleared only after success. After a failure it stays in the box for a
     // retry.
     mfa.Clear();
    }catch(Exception ex){
     // The saved error is what Help shows later.
     if(!dialog.IsDisposed){lastError=ex.Message;status.Text=ex.Message;}
    }
   }finally{
    working=false;
   }
  }
  public void Create(){run("portal-create");}
  public void Update(){run("portal-update");}
  public void Revoke(){run("portal-revoke");}
  public void Help(){
   if(working)return;
   // Does nothing while a request is running. It opens the general guided help when the last run
   // had no error, and otherwise explains that error.
   if(lastError.Length==0)owner.GuidedHelpFor("PORTAL-01");else owner.ShowOperationProblem(lastError,"Müşteri takibi için yardım",false);
  }
  public void CopyLink(){if(link.Text.Length>0)Clipboard.SetText(link.Text);}
  public void CopyPin(){if(pin.Text.Length>0)Clipboard.SetText(pin.Text);}
 }
 #endregion

 #region Daily summary
 private sealed class DailySummaryCard{
  public FlowLayoutPanel panel;
  public FlowLayoutPanel header;
  public Button eye;
  public Label label;
  public Button open;
  public Action size;
  public Action fill;
  public EventHandler resized;
  public Timer timer;
  public App owner;
  public FlowLayoutPanel host;

  /// <summary>
  /// Keeps the width between 420 and 980. For example, a host 1200 wide with 20 padding gives 1155,
  /// which is capped at 980. The label height is its word-wrapped text height plus 8.
  /// </summary>
  public void FitSize(){
   if(panel.IsDisposed)return;
   int width=Math.Max(420,Math.Min(980,host.ClientSize.Width-host.Padding.Horizontal-25));
   panel.Width=width;
   header.Width=label.Width=width-28;
   label.Height=TextRenderer.MeasureText(label.Text,label.Font,new Size(label.Width,int.MaxValue),TextFormatFlags.WordBreak).Height+8;
   panel.Height=header.Height+label.Height+open.Height+panel.Padding.Vertical+24;
  }
  public void Fill(){
   if(panel.IsDisposed)return;
   eye.Text=owner.dailySummaryVisible?"Tutarları gizle":"Tutarları göster";
   eye.AccessibleName=owner.dailySummaryVisible?"Bugünkü tutarları gizle":"Bugünkü tutarları göster";
   // Each call puts a new image from DailyEyeImage on the button, so the previous one is disposed
   // after the swap.
   Image old=eye.Image;
   eye.Image=DailyEyeImage(owner.dailySummaryVisible);
   if(old!=null)old.Dispose();
   // While amounts are hidden, no report is built at all.
   if(!owner.dailySummaryVisible){
    label.Text="Tutarlar gizli. Görmek için göz düğmesine basın.";
    size();
    return;
   }
   try{
    DailyOverviewReport report=DailyOverview.Build(owner.data,DateTime.Today,owner.CurrentTradeRole,DateTime.Today);
    CultureInfo tr=CultureInfo.GetCultureInfo("tr-TR");
    Func<decimal,string> money=x=>x.ToString("N2",tr)+" TL";
    // Lists only accounts that have an expected shift value and are not closed. When none qualify,
    // the string is empty and the open-shift part is left out of the text.
    string shifts=string.Join(" · ",report.CashAccounts.Where(c=>c.ShiftExpected.HasValue&&!c.ShiftClosed).Select(c=>c.Name+": "+money(c.ShiftExpected.Value)));
    label.Text="BUGÜNKÜ DURUM · "+report.Business+" · "+report.Day.ToString("dd.MM.yyyy")
     +"\r\nSatış: "+money(report.Sales)+" · İade: "+money(report.Returns)+" · Açık veresiye: "+money(report.Credit)
     +"\r\nBugünkü satışa nakit payı: "+money(report.CashSales)+" · Kart payı: "+money(report.CardSales)
     +"\r\nKayıtlı kasa: "+money(report.CashBalance)+(shifts.Length>0?" · Açık vardiya beklenen: "+shifts:"")
     +"\r\nSon yerel veri · "+DateTime.Now.ToString("HH:mm:ss")+" · Diğer bilgisayarlar için Yenile. Ciro kâr değildir.";
   }catch(Exception ex){
    // A failed build shows its message in the label. size still runs below so the card fits the
    // new text.
    label.Text="Günlük özet gösterilemedi: "+ex.Message;
   }
   size();
  }
  public void OnResized(object s,EventArgs e){size();}
  public void OnTick(object s,EventArgs e){fill();}
  /// <summary>
  /// Has the EventHandler shape so it can be attached to an event. It stops the timer, unsubscribes
  /// fill and the resize handler, and disposes the current eye image.
  /// </summary>
  public void Detach(object s,EventArgs e){
   timer.Stop();
   timer.Dispose();
   owner.DailySummaryChanged-=fill;
   host.SizeChanged-=resized;
   if(eye.Image!=null)eye.Image.Dispose();
  }
 }

 private sealed class DailyReportPage{
  public FlowLayoutPanel f;
  public TabPage dailyTab;
  public TurkishDateTimePicker date;
  public Label status;
  public TextBox text;
  public DataGridView grid;
  public Button print;
  public Button save;
  public Action render;
  public App owner;

  public void Print(){owner.DocumentWindow(text.Text,null);}
  public void Save(){
   // The file name carries the selected date as yyyyMMdd. The text is written as UTF-8 with a byte
   // order mark.
   using(var dialog=new SaveFileDialog{Filter="Günlük rapor|*.txt",FileName="Gunluk-Rapor-"+date.Value.ToString("yyyyMMdd")+".txt"}){
    if(dialog.ShowDialog(owner)==DialogResult.OK)File.WriteAllText(dialog.FileName,text.Text,new UTF8Encoding(true));
   }
  }
  public void Details(){owner.DailyTradeDetails(date.Value.Date);}
  /// <summary>
  /// The view is cleared and Print and Save are disabled before building. If Build throws, they
  /// stay disabled and only the status line shows the error.
  /// </summary>
  public void Render(){
   if(f.IsDisposed)return;
   text.Clear();
   grid.Rows.Clear();
   print.Enabled=save.Enabled=false;
   try{
    DailyOverviewReport report=DailyOverview.Build(owner.data,date.Value,owner.CurrentTradeRole,DateTime.Today);
    text.Text=DailyOverview.Text(report);
    foreach(DailyCashAccount account in report.CashAccounts)
     grid.Rows.Add(new object[]{account.Name,account.Opening,account.In,account.Out,account.Balance,account.ShiftExpected.HasValue?(account.ShiftClosed?"Son kapanan":"Açık"):"Vardiya yok",account.ShiftExpected,account.Counted,account.Difference});
    status.Text="İşletme: "+report.Business+" · Yerel hesaplama: "+DateTime.Now.ToString("HH:mm:ss")+" · "+(owner.remote==null?"Ayrı deneme verisi":"Sunucu veri sürümü "+owner.remote.Current.Revision)+" · Diğer terminallerdeki son işlemler için sunucudan yenileyin.";
    // The tab's Tag records which day the page is showing.
    if(dailyTab!=null)dailyTab.Tag=new DailyPageReference{Day=date.Value.Date};
    print.Enabled=save.Enabled=true;
   }catch(Exception ex){
    status.Text=ex.Message;
   }
  }
  /// <summary>
  /// With a remote connection the data is reloaded first. If that fails, the view is emptied so
  /// older figures are not shown as current.
  /// </summary>
  public void Reload(){
   try{
    if(owner.remote!=null)owner.LoadRemote();
    render();
   }catch(Exception ex){
    text.Clear();
    grid.Rows.Clear();
    print.Enabled=save.Enabled=false;
    status.Text="Yenilenemedi; son veri güncel kabul edilmedi: "+ex.Message;
   }
  }
  public void OnDateChanged(object s,EventArgs e){render();}
  public void Detach(object s,EventArgs e){owner.DailySummaryChanged-=render;}
 }

 private sealed class DashboardSummary{
  public FlowLayoutPanel panel;
  public TableLayoutPanel header;
  public Button eye;
  public TableLayoutPanel cards;
  public DashboardMetric[] metrics;
  public Label label;
  public TableLayoutPanel footer;
  public Label brief;
  public int lastColumns;
  public Action size;
  public Action fill;
  public EventHandler resized;
  public Timer timer;
  public App owner;
  public FlowLayoutPanel host;

  public void FitSize(){
   // Skips the work while the host is hidden. Detach also removes resized from the host's
   // VisibleChanged event.
   if(panel.IsDisposed||!host.Visible)return;
   int width=Math.Max(370,host.ClientSize.Width-host.Padding.Horizontal-26);
   panel.Width=header.Width=cards.Width=footer.Width=width;
   label.Width=width-10;
   // Below 610 pixels the cards form 2 columns by 2 rows, otherwise 4 columns by 1 row. The grid
   // is rebuilt only when the column count changes.
   int columns=width<610?2:4;
   if(columns!=lastColumns){
    cards.SuspendLayout();
    try{
     cards.ColumnCount=columns;
     cards.RowCount=4/columns;
     cards.ColumnStyles.Clear();
     cards.RowStyles.Clear();
     for(int i=0;i<columns;i++)cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
     for(int i=0;i<4/columns;i++)cards.RowStyles.Add(new RowStyle(SizeType.Percent,100f/(4/columns)));
     // Places metric i at column i%columns, row i/columns. With 2 columns, metric 3 goes to cell
     // (1,1).
     for(int i=0;i<4;i++)cards.SetCellPosition(metrics[i],new TableLayoutPanelCellPosition(i%columns,i/columns));
     lastColumns=columns;
    }finally{
     cards.ResumeLayout(true);
    }
   }
   // Each card row is 112 high when amounts are shown and 68 when they are hidden. Two rows give
   // 224 or 136.
   cards.Height=(owner.dailySummaryVisible?112:68)*(4/columns);
   label.Height=TextRenderer.MeasureText(label.Text,label.Font,new Size(label.Width,int.MaxValue),TextFormatFlags.WordBreak).Height+6;
   panel.Height=header.Height+cards.Height+footer.Height+6;
  }
  public void Fill(){
   if(panel.IsDisposed)return;
   eye.Text=owner.dailySummaryVisible?"Tutarları gizle":"Tutarları göster";
   eye.AccessibleName=owner.dailySummaryVisible?"Bugünkü tutarları gizle":"Bugünkü tutarları göster";
   Image old=eye.Image;
   eye.Image=DailyEyeImage(owner.dailySummaryVisible);
   if(old!=null)old.Dispose();
   // All metrics are masked first, so when amounts are hidden or Build throws, they keep the
   // masked text.
   foreach(DashboardMetric metric in metrics){
    metric.Text="••••";
    metric.AccessibleName=metric.Caption+": tutar gizli";
    metric.Invalidate();
   }
   if(!owner.dailySummaryVisible){
    brief.Text="Tutarlar gizli.";
    label.Text="Tutarlar gizli. Görmek için göz düğmesine basın.";
    size();
    return;
   }
   try{
    DailyOverviewReport report=DailyOverview.Build(owner.data,DateTime.Today,owner.CurrentTradeRole,DateTime.Today);
    // The two formatters differ only in the suffix: the cards and brief use ₺, the detail label
    // uses TL.
    Func<decimal,string> lira=x=>x.ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺";
    Func<decimal,string> tl=x=>x.ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" TL";
    // The order of these values matches the metric indexes 0 to 3.
    decimal[] values={report.NetSales,report.CashSales,report.CardSales,report.CashBalance};
    for(int i=0;i<4;i++){
     metrics[i].Text=lira(values[i]);
     metrics[i].AccessibleName=metrics[i].Caption+": "+metrics[i].Text;
     metrics[i].Invalidate();
    }
    brief.Text="Açık veresiye: "+lira(report.Credit)+"   ·   İadeler: "+lira(report.Returns)+"   ·   Ciro kâr değildir.";
    label.Text=report.Business+" · "+report.Day.ToString("dd.MM.yyyy")
     +"\r\nSatış: "+tl(report.Sales)+" · İade: "+tl(report.Returns)+" · Açık veresiye: "+tl(report.Credit)
     +"\r\nBugünkü satışa nakit payı: "+tl(report.CashSales)+" · Kart payı: "+tl(report.CardSales)
     +"\r\nKayıtlı kasa: "+tl(report.CashBalance)+" · "+DateTime.Now.ToString("HH:mm:ss")+" yerel veri. Diğer bilgisayarlar için Yenile. Ciro kâr değildir.";
   }catch(Exception ex){
    label.Text="Günlük özet gösterilemedi: "+ex.Message;
   }
   size();
  }
  public void OnResized(object s,EventArgs e){size();}
  public void OnTick(object s,EventArgs e){fill();}
  /// <summary>
  /// Disposes the timer, unsubscribes fill and the resized handler from both host events, and
  /// disposes the eye image.
  /// </summary>
  public void Detach(object s,EventArgs e){
   timer.Dispose();
   owner.DailySummaryChanged-=fill;
   host.SizeChanged-=resized;
   host.VisibleChanged-=resized;
   if(eye.Image!=null)eye.Image.Dispose();
  }
 }
 #endregion
}
