/*
 * Builds and manages the main window's tabbed workspace: it caches pages per navigation route,
 * batches layout and painting through nesting counters, guards tab closing against unsaved drafts,
 * and embeds editor forms as tabs. NavigateWorkspace first tries TryActivateWorkspace, which
 * reuses a cached NavigationView only if the trade role matches and the view revision is current
 * or a draft is open; otherwise LiveNavigate builds the page and the result is cached.
 * BeginWorkspaceVisualUpdate and EndWorkspaceVisualUpdate must be called in pairs, with only the
 * outermost pair acting. The nested state classes hold the controls of individual dialogs and run
 * their event handlers.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form {
 static readonly Font compactSaleToolFont = new Font("Segoe UI", 8.5F);
 static readonly Font normalSaleToolFont = new Font("Segoe UI", 9F);
 /// <summary>
 /// If the handle is recreated while a visual update is still open, the same message that
 /// BeginWorkspaceVisualUpdate sends is sent again, so the new handle matches the suppressed state
 /// that EndWorkspaceVisualUpdate will later undo. A missing DLL or entry point is ignored, so
 /// window creation does not fail on systems without that API; the int preference is passed by
 /// reference with size 4.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e) {
  base.OnHandleCreated(e);
  try { int preference = 1; DwmSetWindowAttribute(Handle, 3, ref preference, 4); }
  catch (DllNotFoundException) { }
  catch (EntryPointNotFoundException) { }
  if (workspaceVisualDepth > 0 && Visible) { SendMessage(Handle, 0xB, IntPtr.Zero, IntPtr.Zero); workspacePaintSuppressed = true; }
 }
 /// <summary>
 /// Only these exact route strings are cached, compared case-sensitively by the default string
 /// comparer; any other route always goes through LiveNavigate.
 /// </summary>
 static readonly HashSet<string> CachedNavigationRoutes = new HashSet<string> { "Başlangıç","Çalışma masası","Barkodlu satış","Stok fiyat listesi","Cari hesaplar","Stok ve ürünler","Satış belgeleri","Satın alma belgeleri","Satış iadeleri","Alış iadeleri","Depo hareketleri","Kasa hareketleri","Banka hesapları","Genel muhasebe","Gelir / gider","Teknik servis","Üretim","Fason ve dış işçilik","Raporlar","Seri / lot ve kalite","Reçeteler ve iş emirleri","Talep, teklif ve sipariş","Depolara göre stok","Kasa / banka hesap hareketleri","Avanslar","Belge ödeme eşleştirme","KDV hesaplama" };
 /// <summary>
 /// A cached view is valid only for the Role and Revision captured when it was stored.
 /// </summary>
 sealed class NavigationView { public TabPage Page; public long Revision; public string Role; }
 /// <summary>
 /// Nested calls only increment the counter; the post-increment makes only the first caller, at
 /// depth 0, suspend layout. For example, Begin, Begin leaves depth 2, and only the second End
 /// resumes.
 /// </summary>
 void BeginWorkspaceVisualUpdate() {
  if (IsDisposed || Disposing) return;
  if (workspaceVisualDepth++ > 0) return;
  SuspendLayout();
  // Without a visible handle the message is skipped; OnHandleCreated sends it later if depth is
  // still above zero.
  if (IsHandleCreated && Visible) {
   SendMessage(Handle, 0xB, IntPtr.Zero, IntPtr.Zero);
   workspacePaintSuppressed = true;
  }
 }
 void EndWorkspaceVisualUpdate() {
  // An unmatched End returns early, so the depth never drops below zero.
  if (workspaceVisualDepth <= 0) return;
  if (--workspaceVisualDepth > 0) return;
  // The finally block restores painting even if ResumeLayout or CompletePendingSelection throws.
  try {
   if (!IsDisposed && !Disposing) {
    ResumeLayout(true);
    if (tabs is WorkspaceTabs selector && !selector.IsDisposed) selector.CompletePendingSelection();
   }
  } finally {
   // Depth is checked again because CompletePendingSelection may open a new nested update; in that
   // case the restore waits for that update's End.
   if (workspaceVisualDepth == 0 && workspacePaintSuppressed) {
    workspacePaintSuppressed = false;
    if (IsHandleCreated && !IsDisposed && !Disposing) {
     SendMessage(Handle, 0xB, new IntPtr(1), IntPtr.Zero);
     RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x585);
    }
   }
  }
 }
 /// <summary>
 /// This counter is separate from the visual one and only suspends layout of frame, without
 /// touching painting. The frame field is read on each call, so Begin and End act on whatever frame
 /// holds at that moment.
 /// </summary>
 void BeginWorkspacePageUpdate() {
  if (workspacePageDepth++ > 0) return;
  if (frame != null && !frame.IsDisposed && !frame.Disposing) frame.SuspendLayout();
 }
 void EndWorkspacePageUpdate() {
  if (workspacePageDepth <= 0) return;
  if (--workspacePageDepth > 0) return;
  if (frame != null && !frame.IsDisposed && !frame.Disposing) frame.ResumeLayout(true);
 }
 void DisposeWorkspaceControls() {
  // The cache is emptied first so no entry keeps a page that is about to be disposed.
  navigationViews.Clear();
  // The controls are copied to an array because disposing a control removes it from its parent's
  // Controls, which would change the collection during enumeration.
  Control[] controls = Controls.Cast<Control>().ToArray();
  for (int i = 0; i < controls.Length; i++) {
   Control control = controls[i];
   control.Dispose();
  }
  Controls.Clear();
 }
 /// <summary>
 /// Returns false whenever a fresh page must be built: the route is not cacheable, there is no
 /// entry, the role changed, the page was disposed or removed from tabs, or the revision is stale
 /// with no open draft.
 /// </summary>
 bool TryActivateWorkspace(string route) {
  if (tabs == null || tabs.IsDisposed || !CachedNavigationRoutes.Contains(route)) return false;
  TabPage page;
  if (navigationViews.TryGetValue(route, out NavigationView view)) {
   page = view.Page;
   if (view.Role != CurrentTradeRole || page.IsDisposed || !tabs.TabPages.Contains(page)) return false;
   var cachedWorkspace = page as WorkspacePage;
   // && binds tighter than ||, so the caption test only applies to the basket/discount group; any
   // WorkspacePage with draft changes also counts.
   bool activeDraft = page.Text == "Barkodlu satış" && (basket.Count > 0 || retainedDiscount != 0)
    || (cachedWorkspace != null && cachedWorkspace.HasDraftChanges);
   // A stale revision forces a rebuild, unless a draft is open; that page is kept so the draft is
   // not lost.
   if (view.Revision != workspaceViewRevision && !activeDraft) return false;
  } else return false;
  tabs.SelectedTab = page;
  UpdateVisualSelection(route);
  return true;
 }
 void NavigateWorkspace(string route) {
  if (TryActivateWorkspace(route)) return;
  BeginWorkspacePageUpdate();
  try {
   LiveNavigate(route);
   // Whatever tab is selected after LiveNavigate is stored under the route, with the current
   // revision and role.
   if (tabs != null && !tabs.IsDisposed && tabs.SelectedTab != null && CachedNavigationRoutes.Contains(route))
    navigationViews[route] = new NavigationView { Page = tabs.SelectedTab, Revision = workspaceViewRevision, Role = CurrentTradeRole };
  } finally { EndWorkspacePageUpdate(); }
 }
 partial class Cari { public string Code,Name,Type,Group; public decimal Debt,Credit; public Cari(string c,string n,string t,string g,decimal d,decimal a){Code=c;Name=n;Type=t;Group=g;Debt=d;Credit=a;} }
    /// <summary>
    /// Defaults are A4 paper, "Dikey" direction and an 80 by 150 size.
    /// </summary>
    public class PrintProfile { public string Printer=""; public string Paper="A4"; public string Direction="Dikey"; public decimal Width=80; public decimal Height=150; }
 /// <summary>
 /// The hint label is docked over the text box and brought to the front, so clicks on it must pass
 /// focus on by hand. The hint hides whenever text is present and reappears when empty. On resize
 /// the box moves to the larger of 255 and context.Right + 40; a context at Left 10 (Right 260)
 /// puts it at 300.
 /// </summary>
 void InstallHeaderSearch(Panel header, Label context) {
  context.Width=250;
  Panel box=new Panel{Name="menuSearchBox", Height=36, Width=375, Left=255, Top=15, BackColor=Color.FromArgb(42,53,77), Padding=new Padding(10,6,10,6)};
  visualMenuSearch=new TextBox{Name="visualMenuSearch",BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,BackColor=box.BackColor,ForeColor=Color.White,Font=new Font("Segoe UI",10),AccessibleName="Menü veya işlem ara"};
  Label hint=new Label{Text="⌕  Menü veya işlem ara…",Dock=DockStyle.Fill,ForeColor=Color.FromArgb(164,180,209),Font=new Font("Segoe UI",9)};
  box.Controls.Add(visualMenuSearch); box.Controls.Add(hint); hint.BringToFront();
  hint.Click+=(s,e)=>visualMenuSearch.Focus();
  visualMenuSearch.TextChanged+=(s,e)=>{ hint.Visible=visualMenuSearch.TextLength==0; FilterVisualNavigation(); };
  visualMenuSearch.Enter+=(s,e)=>hint.Visible=visualMenuSearch.TextLength==0;
  visualMenuSearch.Leave+=(s,e)=>hint.Visible=visualMenuSearch.TextLength==0;
  header.Controls.Add(box);
  header.SizeChanged+=(s,e)=>box.Left=Math.Max(255,context.Right+40);
 }
 /// <summary>
 /// Without tabs the editor runs as a modal dialog and is disposed afterwards. Otherwise it becomes
 /// a borderless child form filling a new WorkspacePage. Closing it disposes the editor and closes
 /// the page once disposal has finished.
 /// </summary>
 void ShowWorkspaceEditor(Form editor,string caption){
  if(tabs==null){ editor.ShowDialog(this); editor.Dispose(); return; }
  var page=(WorkspacePage)OpenTab(caption);
  editor.TopLevel=false; editor.FormBorderStyle=FormBorderStyle.None; editor.MinimumSize=Size.Empty; editor.MaximumSize=Size.Empty;
  editor.Dock=DockStyle.Fill; editor.Margin=Padding.Empty;
  bool removing=false;
  editor.FormClosing+=(s,e)=>{
   if(!removing){ editor.Disposed+=(ds,de)=>page.Close(); editor.Dispose(); }
  };
  editor.FormClosed+=(s,e)=>{ if(!removing) page.Close(); };
  page.Controls.Add(editor); editor.Show(); editor.BringToFront();
  // A page narrower than 790 pixels collapses the navigation panel if it is open.
  if(page.ClientSize.Width<790&&navOpen) ToggleNavigation();
 }
 void AcceptWorkspaceChanges() { if(tabs!=null&&tabs.SelectedTab is WorkspacePage selected) selected.AcceptChanges(); }
 /// <summary>
 /// Selects the first tab whose caption matches exactly; false tells the caller that no such tab
 /// exists.
 /// </summary>
 private bool SelectExistingEditor(string caption){ if(tabs==null)return false; TabPage page=tabs.TabPages.Cast<TabPage>().FirstOrDefault(p=>p.Text==caption); if(page==null)return false; tabs.SelectedTab=page; return true; }
 /// <summary>
 /// Two columns split 60/40; each surface stacks a docked top label and a docked bottom label or
 /// button.
 /// </summary>
 Control HomeJourney(){
  var panel=new TableLayoutPanel{Name="homeJourney",Width=960,Height=112,ColumnCount=2,RowCount=1,Margin=new Padding(0,8,0,8)};
  panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
  var first=new WorkspaceSurface{Dock=DockStyle.Fill,Margin=new Padding(5),Padding=new Padding(15)}; panel.Controls.Add(first,0,0);
  first.Controls.Add(new Label{Text="İlk satışınıza giden yol",Dock=DockStyle.Top,Height=23,Font=new Font("Segoe UI Semibold",11),ForeColor=ink});
  first.Controls.Add(new Label{Text="1  Ürünü ekle   →   2  Müşteriyi seç   →   3  Satış yap   →   4  Ödemeyi kaydet",Dock=DockStyle.Bottom,Height=41,Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(112,127,151)});
  var guide=new WorkspaceSurface{Dock=DockStyle.Fill,Margin=new Padding(5),Padding=new Padding(14,8,14,6)}; panel.Controls.Add(guide,1,0);
  var button=Btn("Kullanım kılavuzunu aç →",GuidedHelp,false);
  button.Dock=DockStyle.Bottom; button.MinimumSize=Size.Empty; button.Height=34; button.AutoSize=false; guide.Controls.Add(button);
  guide.Controls.Add(new Label{Text="Yardım her an elinizin altında.\nMenüleri adım adım öğrenin.",Dock=DockStyle.Top,Height=43,ForeColor=Color.FromArgb(112,127,151),Font=new Font("Segoe UI",10)});
  return panel;
 }
 /// <summary>
 /// A delegate in workspaceCloseConfirmation, when set, replaces the message box. The default
 /// button is No, so pressing Enter keeps the changes.
 /// </summary>
 bool ConfirmWorkspaceClose(string message){ return workspaceCloseConfirmation!=null?workspaceCloseConfirmation(message):MessageBox.Show(this,message,"Kaydedilmemiş değişiklik",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes; }
 /// <summary>
 /// Checks run in order: a barcode sale with a pending server result file cannot close at all; a
 /// barcode sale with basket items asks, and on Yes clears the basket and the retained discount;
 /// otherwise a WorkspacePage with draft changes asks.
 /// </summary>
 bool AllowWorkspaceClose(TabPage page) {
  bool barcodeSale=page.Text=="Barkodlu satış";
  if(barcodeSale&&remote!=null&&File.Exists(pendingFile)) { MessageBox.Show(this,"Sunucu sonucu beklenen işlem var. Önce İşlemi doğrula ile sonucu kontrol edin."); return false; }
  WorkspacePage page_=page as WorkspacePage;
  if(barcodeSale&&basket.Count>0) {
   if(!ConfirmWorkspaceClose("Sepette kaydedilmemiş ürünler var. Satış yapmadan sepeti boşaltıp sekmeyi kapatmak istiyor musunuz?")) return false;
   basket.Clear(); retainedDiscount=0;
  } else if(page_!=null&&page_.HasDraftChanges&&!ConfirmWorkspaceClose("Bu sekmede kaydedilmemiş değişiklik var. Değişiklikleri bırakıp sekmeyi kapatmak istiyor musunuz?")) return false;
  return true;
 }
 void WorkspaceClosed(TabPage page) {
  // Drops the references to the barcode sale's grid, discount and sum controls when that tab
  // closes.
  if(page.Text=="Barkodlu satış") { grid=null; discount=null; sum=null; }
 }
    /// <summary>
    /// Moves the children of the "Ticari işlemler" root under two new nodes: "Cari hesaplar" and
    /// "Stok ve ürünler" go under definitions, and all other children under operations. The
    /// children are copied before Clear so they can be added back.
    /// </summary>
    void GroupNavigation() {
  foreach(TreeNode root in tree.Nodes) {
   if(root.Text!="Ticari işlemler") continue;
   TreeNode definitions=new TreeNode("Kart tanımları"); TreeNode operations=new TreeNode("Belge ve depo işlemleri");
   TreeNode[] children=root.Nodes.Cast<TreeNode>().ToArray(); root.Nodes.Clear(); root.Nodes.Add(definitions); root.Nodes.Add(operations);
   foreach(TreeNode child in children) (child.Text=="Cari hesaplar"||child.Text=="Stok ve ürünler"?definitions:operations).Nodes.Add(child);
   root.Expand(); definitions.Expand(); operations.Expand();
  }
 }
 /// <summary>
 /// KeyPreview lets the form see keys before the focused control does. F5 closes without setting a
 /// result; Ctrl+S sets OK and then closes.
 /// </summary>
 void EditorKeys(Form d){ d.KeyPreview=true; d.KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.F5)d.Close(); if(e.Control&&e.KeyCode==Keys.S){d.DialogResult=DialogResult.OK; d.Close(); e.Handled=true;} }; }
 /// <summary>
 /// The syncing flag stops the two handlers from triggering each other. previous remembers the last
 /// non-zero rate: with rate 20, checking sets 0 and keeps 20, and unchecking restores 20; if the
 /// rate started at 0, unchecking sets 1.
 /// </summary>
 void InstallZeroVatChoice(TableLayoutPanel host,NumericUpDown rate){
  var zero=new CheckBox{Name="zeroVatChoice",Text="%0 KDV — uygun ürün / işlem",AutoSize=true,Checked=rate.Value==0};
  decimal previous=rate.Value; bool syncing=false;
  zero.CheckedChanged+=(s,e)=>{
   if(syncing) return; syncing=true;
   if(zero.Checked){ if(rate.Value!=0) previous=rate.Value; rate.Value=0; }
   else { rate.Value=previous!=0?previous:1M; zero.Checked=rate.Value==0; }
   syncing=false;
  };
  rate.ValueChanged+=(s,e)=>{ if(syncing) return; if(rate.Value!=0) previous=rate.Value; zero.Checked=rate.Value==0; };
  Cell(host,"Sıfır oran seçimi",zero,false);
  var note=new Label{AutoSize=true,MaximumSize=new Size(420,0),Text="%0 seçilirse KDV tutarı sıfır hesaplanır. Fiyatın dahil / hariç seçimi korunur. %0 seçmek tek başına resmî istisna belgesi oluşturmaz; ürününüze uygun oranı kullanın."};
  Cell(host,"KDV açıklaması",note,false);
 }
 void ShowDailySummary() => DailyOverviewPage(DateTime.Today);
 /// <summary>
 /// Both toggles flip the same flag and send the same notification.
 /// </summary>
 void ToggleDailySummary(object s,EventArgs e){ dailySummaryVisible=!dailySummaryVisible; NotifyDailySummaryChanged(); }
 void ToggleEmbeddedSummary(){ dailySummaryVisible=!dailySummaryVisible; NotifyDailySummaryChanged(); }
 void ShowSummaryHome() => DailyOverviewPage(DateTime.Today);
 void DisposeLicenseTimer(object s,EventArgs e) => licenseTimer.Dispose();
 /// <summary>
 /// A blocking server call that requires remote to be set.
 /// </summary>
 LicenseInfo RequireLicenseSync() => remote.Require(new ApiRequest { Op="license-info" }).License;
 /// <summary>
 /// BeginInvoke defers opening the editor until the current event has finished. FirstOrDefault
 /// passes null on when there are no parties.
 /// </summary>
 void OpenFirstPartyEditor(object sender, EventArgs eventArgs)=>BeginInvoke(new Action(()=>PartyEditor(data.Parties.FirstOrDefault(),false)));
 /// <summary>
 /// Null categories and brands become empty strings, so grouping keys are never null.
 /// </summary>
 static string CategoryOf(ItemCard x) => x.Category??""; static string SameCategory(string x) => x;
 static string BrandOf(ItemCard x) => x.Brand??""; static string SameBrand(string x) => x;

 /// <summary>
 /// When the box is unchecked the filter is null; otherwise the picked date is converted to UTC.
 /// </summary>
 sealed class DateFilterState { internal CheckBox enabled;internal TurkishDateTimePicker date;internal void SyncDateEnabled(object s,EventArgs e) => date.Enabled=enabled.Checked;internal DateTime? SelectedDate() { return enabled.Checked?date.Value.ToUniversalTime():(DateTime?)null; } }
 /// <summary>
 /// LoadRecords invalidates first, then refills the grid in column order Include, Item, Name,
 /// Quantity and UnitPrice, the order Calculate reads by index 0 to 4. A build error is shown in
 /// output instead of being thrown. SaveReport writes UTF-8 with a byte order mark.
 /// </summary>
 sealed class AnnualReviewState { internal NumericUpDown year;internal TurkishDateTimePicker date;internal NumericUpDown extraCost;internal CheckBox costs;internal DataGridView stock;internal Label recorded;internal NumericUpDown gold,rate,ownership,excluded,debt,personal,personalDebt;internal CheckBox lunar,reviewed;internal TextBox output;internal Button print,save;internal Action invalidate,load;internal App owner;internal void PrintReport()=>owner.DocumentWindow(output.Text,null);internal void SaveReport() { using(SaveFileDialog save=new SaveFileDialog{Filter="Metin belgesi|*.txt",FileName="Yil-Sonu-Zekat.txt"}) if(save.ShowDialog(owner)==DialogResult.OK) File.WriteAllText(save.FileName,output.Text,new System.Text.UTF8Encoding(true)); }internal void ClearReport() { output.Clear(); print.Enabled=save.Enabled=false; } internal void LoadRecords() { invalidate(); try { AnnualSummary summary=AnnualReview.Build(owner.data,(int)year.Value,date.Value,owner.CurrentTradeRole,DateTime.Today); stock.Rows.Clear(); foreach(AnnualStock row in summary.Stocks) stock.Rows.Add(row.Include,row.Item,row.Name,row.Quantity,row.UnitPrice); recorded.Text="Değerleme gününde kayıtlı: kasa "+summary.Cash.ToString("N2")+" / banka "+summary.Bank.ToString("N2")+" / POS "+summary.Pos.ToString("N2")+" / alacak "+summary.Receivables.ToString("N2")+" / ticari borç bilgi tutarı "+summary.TradeDebts.ToString("N2")+" TL. Fiyatlar kart önerisidir; tarih ve satış değerini doğrulayın."; } catch(Exception error) { output.Text=error.Message; } }
  /// <summary>
  /// A pending grid edit is committed and remote data reloaded before the summary is rebuilt.
  /// Prices are parsed with the current culture, allowing only digits, a sign and a decimal point;
  /// in a culture with a decimal comma, "150,50" parses, but a grouped "1.150,50" fails and aborts
  /// the calculation. Include is true only for a boxed true. Print and save are enabled only after
  /// success.
  /// </summary>
  internal void Calculate() { invalidate(); try { stock.EndEdit(); if(owner.remote!=null) owner.LoadRemote(); AnnualSummary summary=AnnualReview.Build(owner.data,(int)year.Value,date.Value,owner.CurrentTradeRole,DateTime.Today); List<AnnualStock> stocks=new List<AnnualStock>(); foreach(DataGridViewRow row in stock.Rows) { decimal price; if(!decimal.TryParse(Convert.ToString(row.Cells[4].Value,CultureInfo.CurrentCulture),NumberStyles.Integer|NumberStyles.AllowDecimalPoint,CultureInfo.CurrentCulture,out price)) throw new ArgumentException("Birim satış değerini sayı olarak girin. Örnek: 150,50"); stocks.Add(new AnnualStock{Include=Equals(row.Cells[0].Value,true),Item=(string)row.Cells[1].Value,Name=(string)row.Cells[2].Value,Quantity=Convert.ToDecimal(row.Cells[3].Value),UnitPrice=price}); } ZakatOptions o=new ZakatOptions{Stocks=stocks,GoldGramPrice=gold.Value,RatePercent=rate.Value,OwnershipPercent=ownership.Value,PersonalAssets=personal.Value,PersonalDebts=personalDebt.Value,EligibleDebts=debt.Value,ExcludedReceivables=excluded.Value,Reviewed=reviewed.Checked,LunarYearCompleted=lunar.Checked}; ZakatEstimate estimate=AnnualReview.Calculate(summary,o); AnnualReview.CompleteCosts(summary,extraCost.Value,costs.Checked); output.Text=AnnualReview.Text(summary,estimate); print.Enabled=save.Enabled=true; } catch(Exception error) { output.Text="Hesap tamamlanamadı: "+error.Message+"\r\nKayıtlar değiştiyse Kayıtları ve stokları yenile düğmesini kullanın; sonra değerleri yeniden kontrol edin."; } }
  /// <summary>
  /// Edits to stock cells and reloads clear the reviewed flag, so reviewed results never carry over
  /// to changed data. CommitStockCell commits a dirty cell at once, so value-change handling runs
  /// without waiting for focus to leave the cell.
  /// </summary>
  internal void ResetReview(object s,EventArgs e) { reviewed.Checked=false; invalidate(); } internal void ResetCosts(object s,EventArgs e) { costs.Checked=false; invalidate(); } internal void ResetAll(object s,EventArgs e) { costs.Checked=reviewed.Checked=false; invalidate(); } internal void OnInputChanged(object s,EventArgs e) => invalidate();internal void OnStockCellChanged(object s,DataGridViewCellEventArgs e) { reviewed.Checked=false; invalidate(); }internal void CommitStockCell(object s,EventArgs e) { if(stock.IsCurrentCellDirty) stock.CommitEdit(DataGridViewDataErrorContexts.Commit); }internal void ReloadUnreviewed(object s,EventArgs e) { reviewed.Checked=false; ((Action)load).Invoke(); }internal void Reload(object s,EventArgs e) => ((Action)load)();}
  /// <summary>
  /// ShowRecoveryKey sends the given op with the password and the trimmed code, shows the returned
  /// key read-only in a modal dialog, and then reopens the backup page. Any failure is shown in a
  /// message box. EnableBackup and RenewKey route their op names through the recover delegate.
  /// </summary>
  sealed class BackupKeyState { internal AutomaticBackupInfo info;internal TextBox password,code;internal Action<string> recover;internal App owner;internal void OpenStorageSettings()=>owner.BackupStorageDialog(info);internal void ShowRecoveryKey(string op) { try { ApiResponse result=owner.remote.Require(new ApiRequest { Op=op,Password=password.Text,MfaCode=code.Text.Trim() }); using(Form dialog=owner.Editor("Otomatik yedek kurtarma anahtarı")) { FlowLayoutPanel host=owner.Flow(dialog,true); host.Controls.Add(owner.L("",12)); var key=owner.Field(host,"Kurtarma anahtarı",result.BackupRecoveryKey); key.ReadOnly=true; host.Controls.Add(owner.Btn("Kaydettim",new Action(dialog.Close),true)); dialog.ShowDialog(owner); } owner.AutomaticBackupPage(); } catch(Exception error) { MessageBox.Show(error.Message); } }internal void EnableBackup()=>recover("auto-backup-enable");internal void RenewKey()=>recover("auto-backup-key"); }
 /// <summary>
 /// The keep count is validated before anything is asked. A count of 0 means old backups are never
 /// deleted automatically, and an empty folder turns the second copy off. The request is sent only
 /// on Yes, and the dialog closes only after the server accepts it.
 /// </summary>
 sealed class BackupStorageState { internal DialogScope scope;internal TextBox folder,password,factor;internal NumericUpDown keep;internal App owner;internal void SaveStorage() { try { BackupStorage.ValidateCount((int)keep.Value); if(MessageBox.Show(scope.d,"Ana bilgisayardaki konum: "+(string.IsNullOrWhiteSpace(folder.Text)?"İkinci kopya kapalı":folder.Text.Trim())+"\n\n"+(keep.Value==0?"Eski yedekler otomatik silinmez.":"Saklama sınırı: en az "+keep.Value+" doğrulanmış kopya. Yeni yedekler doğrulandıktan sonra daha eski uygun yedekler KALICI OLARAK SİLİNİR.")+"\n\nHedef Windows hizmeti tarafından yazılabilir olmalıdır. Ayarları kaydetmek şimdi yedek almaz; ardından Şimdi yedekle ve doğrula ile deneyin.","Yedek konumu / saklama onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return; owner.remote.Require(new ApiRequest { Op="auto-backup-storage",Password=password.Text,MfaCode=factor.Text.Trim(),BackupStorage=new BackupStorageSettings{ExternalRoot=folder.Text.Trim(),KeepCount=(int)keep.Value} }); scope.d.Close(); owner.AutomaticBackupPage(); } catch(Exception error) { MessageBox.Show(scope.d,error.Message); } } }

 sealed partial class LabelPrintState { internal ProductLabelTemplate t;internal Form dialog;internal ComboBox printer;internal TextBox search;internal DataGridView grid;internal List<LabelPriceStamp> stamps;internal Dictionary<DataGridViewRow,string> labelIds;internal Label summary;internal Action update;internal CheckBox changedOnly;internal Action applyLabelFilter;internal App owner;}
}
