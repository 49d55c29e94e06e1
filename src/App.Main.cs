/*
 * Builds the main window of a Windows Forms business app: a single-instance entry point, a
 * constructor that opens the demo shell, a resumed session or the login, and page builders that
 * each reset a workspace tab through Page and fill it with labels, grids and buttons. Helpers such
 * as Btn, L, Input, Table and Flow give controls a shared look, and Page also wires
 * FitProfessionalPage so that children added later are resized. The sale basket lives in the
 * basket list: AddQuantity and Adjust check stock before changing it, and RefreshBasket redraws
 * the grid, the total and the tax breakdown from it. The sample lists seed in-memory data for the
 * pages.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class App : Form
{
    /// <summary>
    /// The filter's first item shows every row, and any other item must equal column 5 (status)
    /// exactly. fill captures f and rows and runs again on each selection change, so choosing
    /// "Parça bekliyor" leaves only SRV-002 in the grid.
    /// </summary>
    void LegacyService() { var p = Page("Teknik servis"); p.Controls.Add(L("",13)); var f = new ComboBox{Width=300,DropDownStyle=ComboBoxStyle.DropDownList}; f.Items.AddRange(new[]{"Tüm durumlar","İncelemede","Parça bekliyor","Teslime hazır"}); f.SelectedIndex=0; p.Controls.Add(f);
        var g=Table(new[]{"Servis no","Cari","Cihaz","İşlem","Teknisyen","Durum"},280); var rows=new[]{new[]{"SRV-001","Örnek Market","Dizüstü bilgisayar","Bakım","Demo teknisyen","İncelemede"},new[]{"SRV-002","Örnek Servis","Telefon","Ekran kontrolü","Demo teknisyen","Parça bekliyor"},new[]{"SRV-003","Örnek Üretim","Masaüstü PC","SSD değişimi","Demo teknisyen","Teslime hazır"}}; Action fill=()=>{g.Rows.Clear(); foreach(var x in rows) if(f.SelectedIndex==0||f.SelectedItem!=null&&x[5]==f.SelectedItem.ToString()) g.Rows.Add((object[])x);}; f.SelectedIndexChanged+=(s,e)=>fill(); fill(); p.Controls.Add(g); p.Controls.Add(L("",11)); }
    void StartWorkspace() {
        // Page always adds a heading label and a session label as its first two Labels, and the
        // next two lines restyle those two by position instead of adding new ones.
        var page=Page("Başlangıç"); page.Name="professionalHome"; page.Padding=new Padding(20,12,20,12);
        var greeting=page.Controls.OfType<Label>().First(); greeting.Text="İşinizin kontrolü sizde."; greeting.Font=new Font("Segoe UI Semibold",20F,FontStyle.Regular,GraphicsUnit.Point); greeting.Margin=new Padding(6,2,6,3);
        var session=page.Controls.OfType<Label>().Skip(1).First(); session.Font=new Font("Segoe UI",9F); session.ForeColor=Color.FromArgb(112,127,151); session.Margin=new Padding(6,0,6,9); InstallHomeGreeting(page,greeting,session); InstallDailyHomeSummary(page);
        var sectionLabel=L("",13); sectionLabel.Font=new Font("Segoe UI Semibold",13F,FontStyle.Regular,GraphicsUnit.Point); sectionLabel.Margin=new Padding(6,8,6,3); page.Controls.Add(sectionLabel);
        var actionHelpLabel=L("",10); actionHelpLabel.Margin=new Padding(6,0,6,3); page.Controls.Add(actionHelpLabel);
        var actions=new TableLayoutPanel{Name="professionalHomeActions",Width=960,Height=218,ColumnCount=3,RowCount=2,Margin=new Padding(0,8,0,6)}; for(int c=0;c<3;c++)actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333F)); for(int r=0;r<2;r++)actions.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
        string[] captions={"Satış yap","Ürün ekle","Fiyat listesi","Müşteri ekle","Tahsilat / ödeme","Gelir / gider"}, details={"Ürünleri okutun, satışı tamamlayın.","Barkod, fiyat, stok ve KDV.","Ürünleri ve fiyatlarını inceleyin.","Cari hesap ve iletişim bilgileri.","Para giriş ve çıkışını kaydedin.","Diğer işletme hareketlerini izleyin."}, symbols={"▥","＋","▤","♙","₺","⇅"};
        // Each entry lines up by index with captions, details and symbols, and the loop below
        // hard-codes 6, so all four arrays must keep the same length.
        Action[] calls={()=>Navigate("Barkodlu satış"),()=>ItemEditor(null,false),()=>Navigate("Stok fiyat listesi"),()=>PartyEditor(null,false),()=>Navigate("Kasa hareketleri"),()=>Navigate("Gelir / gider")};
        // j copies i because a for-loop variable is shared by every lambda; capturing i would make
        // each click read calls[6] and throw. The cells start row-major in three columns (i%3,
        // i/3), and fit moves them later.
        for(int i=0;i<6;i++){int j=i;var b=new WorkspaceActionButton{Caption=captions[i],Detail=details[i],Symbol=symbols[i],AccessibleName=captions[i],Name="homeAction"+i,Text="",AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(5),Primary=i==0,MinimumSize=Size.Empty};b.Click+=(s,e)=>calls[j]();actions.Controls.Add(b,i%3,i/3);}
        page.Controls.Add(actions);
        var journey=HomeJourney(); page.Controls.Add(journey);
        var more=new FlowLayoutPanel{Name="professionalHomeMore",Width=960,Height=98,WrapContents=true,Margin=new Padding(0),Padding=new Padding(0,5,0,0)};
        more.Controls.Add(Btn("Cari hesaplar",()=>Navigate("Cari hesaplar")));
        more.Controls.Add(Btn("Stok listesi",()=>Navigate("Stok ve ürünler")));
        more.Controls.Add(Btn("KDV hesapla",TaxCalculator));
        more.Controls.Add(Btn("Raporlar",()=>Navigate("Raporlar")));
        // The year-end button is added only for the two role values compared here. Other roles
        // never see it.
        if(CurrentTradeRole=="Yönetici"||CurrentTradeRole=="Muhasebe")more.Controls.Add(Btn("Yıl sonu ve zekât",AnnualReviewPage));
        more.Controls.Add(Btn("Yazıcı ayarları",Devices));
        more.Controls.Add(Btn("Kullanım kılavuzu",GuidedHelp));
        page.Controls.Add(more);
        var guide=L("",10); guide.ForeColor=Color.FromArgb(111,128,155); guide.Visible=false; page.Controls.Add(guide);
        // fit takes the usable width (at least 600) and picks 4 columns from 1474, 3 from 706, and
        // otherwise (available+12)/112 capped at 6. Rows are 6 divided by columns, rounded up.
        // Example: available 1200 gives tile width min(660, max(270, 1176/3 = 392)) = 392, 3
        // columns and 2 rows, actions width min(1200, 3*392+24) = 1200, columnWidth 400 and a 15F
        // font. At 600 the result is 612/112 = 5 columns and 2 rows.
        int lastColumns=-1; Action fit=()=>{ int between=12,available=Math.Max(600,page.ClientSize.Width-40),width=available>=2840?640:available>=1900?620:Math.Min(660,Math.Max(270,(available-between*2)/3)),columns=available>=1474?4:available>=706?3:Math.Max(1,Math.Min(6,(available+12)/112)),rows=(6+columns-1)/columns; actions.Width=Math.Max(180,Math.Min(available,columns*width+between*(columns-1))); actions.SuspendLayout(); actions.ColumnCount=columns; actions.RowCount=rows; actions.ColumnStyles.Clear(); actions.RowStyles.Clear(); for(int c=0;c<columns;c++)actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/columns)); for(int r=0;r<rows;r++)actions.RowStyles.Add(new RowStyle(SizeType.Percent,100F/rows)); actions.ResumeLayout(false); int cellHeight=Math.Max(82,actions.Height/rows),preferred=Math.Min(158,Math.Max(76,(available-24)/5)),columnWidth=Math.Max(100,actions.Width/columns-actions.Margin.Horizontal); float fontSize=columnWidth>=900?19F:columnWidth>=500?17F:columnWidth>=380?15F:columnWidth>=270?12.5F:10F;
 // Each button gets the new font and is placed by its index in the controls collection, row-major,
 // so the reading order holds for any column count.
 foreach(Control c in actions.Controls){var h=(WorkspaceActionButton)c;h.Dock=DockStyle.Fill;h.MinimumSize=Size.Empty;h.Font=new Font("Segoe UI Semibold",fontSize,FontStyle.Regular,GraphicsUnit.Point);int k=actions.Controls.IndexOf(h);actions.SetCellPosition(h,new TableLayoutPanelCellPosition(k%columns,k/columns));}
 // lastColumns starts at -1, so the first call always lays out the journey and the page. After
 // that, the heavier layout pass runs only when the column count actually changes.
 if(lastColumns!=columns){lastColumns=columns;
   journey.PerformLayout(); page.PerformLayout(); } }; page.SizeChanged+=(s,e)=>fit();
 // fit is deferred with BeginInvoke when the page becomes visible, so it reads the final client
 // size instead of the size before layout.
 page.VisibleChanged+=(s,e)=>{if(page.Visible)BeginInvoke((Action)(()=>fit()));}; fit(); }
    /// <summary>
    /// The fitting flag stops fit from re-entering while its own width changes raise ControlAdded
    /// or SizeChanged again. The target width is the client width minus 84, clamped to 900–1240, so
    /// a client of 1100 gives 1016. Only FlowLayoutPanels that don't fill their parent take that
    /// width, and the other listed types are given back their own width.
    /// </summary>
    void FitProfessionalPage(FlowLayoutPanel f) { bool fitting=false; Action fit=()=>{ if(fitting||f.IsDisposed)return; fitting=true; try{ int w=Math.Min(1240,Math.Max(900,f.ClientSize.Width-84)); f.SuspendLayout(); foreach(Control c in f.Controls)if(c is Panel||c is Button||c is Label||c is ComboBox||c is DataGridView||c is ComboBox||c is TextBox||c is FlowLayoutPanel||c is DateTimePicker||c is MaskedTextBox||c is TableLayoutPanel)c.Width=c is FlowLayoutPanel&&!c.Dock.HasFlag(DockStyle.Fill)?w:c.Width; f.ResumeLayout(true);}finally{fitting=false;}}; f.ControlAdded+=(s,e)=>fit(); f.SizeChanged+=(s,e)=>fit(); f.VisibleChanged+=(s,e)=>{if(f.Visible)BeginInvoke((Action)(()=>fit()));};}
    /// <summary>
    /// The minimum size is 900x620 unless the screen's working area (minus 24 and 40) is smaller.
    /// The current size is only shrunk to fit that area and is never enlarged.
    /// </summary>
    void ApplyProfessionalEditor(Form d) { d.BackColor=Color.FromArgb(248,248,247); foreach(var tabs in d.Controls.OfType<TabControl>()){tabs.Font=new Font("Segoe UI",10F); tabs.Padding=new Point(20,10);} d.MinimumSize=new Size(Math.Min(900,Screen.FromControl(d).WorkingArea.Width-24),Math.Min(620,Screen.FromControl(d).WorkingArea.Height-40)); d.Size=new Size(Math.Min(d.Width,Screen.FromControl(d).WorkingArea.Width-24),Math.Min(d.Height,Screen.FromControl(d).WorkingArea.Height-40)); }
    /// <summary>
    /// Adds a right-docked preview panel that redraws from the five editor controls whenever any of
    /// them changes. It only reads them and writes nothing back to the product.
    /// </summary>
    void InstallProductCardPreview(Form d,NumericUpDown price,NumericUpDown rate,CheckBox included,TextBox name,TextBox code) {
        var pane=new Panel{Name="productLivePreview",Dock=DockStyle.Right,Width=238,Padding=new Padding(16),BackColor=Color.White};var f=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(0)};pane.Controls.Add(f);
f.Controls.Add(new Label{Text="ÜRÜN ÖNİZLEMESİ",AutoSize=true,Font=new Font("Segoe UI Semibold",10F),ForeColor=Color.FromArgb(64,92,172),Margin=new Padding(0,8,0,15)});
var title=new Label{Name="productPreviewName",AutoSize=true,MaximumSize=new Size(200,0),Font=new Font("Segoe UI Semibold",14F),ForeColor=ink,Margin=new Padding(0,0,0,12)};f.Controls.Add(title);
var details=new Label{Name="productPreviewTax",AutoSize=true,MaximumSize=new Size(200,0),Font=new Font("Segoe UI",10F),ForeColor=Color.FromArgb(85,104,139),Margin=new Padding(0,0,0,14)};f.Controls.Add(details);
var total=new Label{Name="productPreviewTotal",AutoSize=true,MaximumSize=new Size(200,0),Font=new Font("Segoe UI Semibold",21F),ForeColor=teal,Margin=new Padding(0,0,0,12)};f.Controls.Add(total);
f.Controls.Add(new Label{Text="Önizleme kaydı değiştirmez. Kaydet düğmesine basılana kadar ürün bilgileri yalnız bu formdadır.",AutoSize=true,MaximumSize=new Size(200,0),Font=new Font("Segoe UI",9F),ForeColor=Color.FromArgb(113,129,154)});
        // If the price includes VAT it is shown unchanged; otherwise it is multiplied by 1 +
        // rate/100. For example, 100 at 20% excluded shows 120,00 ₺. The name is upper-cased with
        // the Turkish culture so that "i" becomes "İ", and empty name or code fields show fixed
        // placeholder text.
        Action render=()=>{double gross=Convert.ToDouble(price.Value);double rateValue=Convert.ToDouble(rate.Value)/100.0;string productName=string.IsNullOrWhiteSpace(name.Text)?"Ürün adı":name.Text.Trim();title.Text=productName.ToUpper(new CultureInfo("tr-TR"));details.Text="Stok kodu: "+(string.IsNullOrWhiteSpace(code.Text)?"Yeni ürün":code.Text.Trim())+Environment.NewLine+"KDV oranı: %"+Convert.ToDouble(rate.Value).ToString("0.##")+Environment.NewLine+(included.Checked?"Girilen fiyat KDV dahil":"Girilen fiyat KDV hariç")+Environment.NewLine+"Satır toplamı bir adet için";total.Text=(included.Checked?gross:gross*(1+rateValue)).ToString("N2",new CultureInfo("tr-TR"))+" ₺";};price.ValueChanged+=(s,e)=>render();rate.ValueChanged+=(s,e)=>render();included.CheckedChanged+=(s,e)=>render();name.TextChanged+=(s,e)=>render();code.TextChanged+=(s,e)=>render();d.Controls.Add(pane);d.Controls.SetChildIndex(pane,Math.Min(1,d.Controls.Count-1));d.PerformLayout();render();}

    [STAThread]
    static void Main() {
        bool created;
        // The named mutex in the Local namespace allows one running copy per user session. A
        // second launch gets created == false, shows a message and exits, and the using block
        // holds the mutex until Application.Run returns.
        using(new Mutex(true,"Local\\SysaNixClient012",out created)) {
            if(!created){ MessageBox.Show("Yerel çalışma sürümü zaten açık. Veri çakışmasını önlemek için ikinci pencere açılmadı."); return; }
            // The culture is set before the form is built, so N2 formatting and decimal.Parse
            // across the app use Turkish separators.
            Thread.CurrentThread.CurrentCulture=new CultureInfo("tr-TR");
            Thread.CurrentThread.CurrentUICulture=new CultureInfo("tr-TR");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var app=new App();
            // The handler is attached before Run, so unhandled exceptions on the UI thread go to
            // Fail instead of the default dialog.
            Application.ThreadException+=(s,e)=>app.Fail(e.Exception);
            Application.Run(app);
        }
    }

    Dictionary<Keys,Action> cashierShortcuts=new Dictionary<Keys,Action>();
    /// <summary>
    /// The business data file and the connection profile (profileFile) sit in different subfolders
    /// of the user's local application data.
    /// </summary>
    string dataFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SysaNix","Deneme013","isletme.json");
    bool navOpen=true;
    Dictionary<string,PrintProfile> printProfiles=new Dictionary<string,PrintProfile>();
    /// <summary>
    /// Sample accounts and products fill the lists so pages have something to show before any data
    /// is loaded.
    /// </summary>
    List<Cari> caris=new List<Cari>{new Cari("CR-0001","Örnek Market","Müşteri","Perakende",18500m,6250m),new Cari("CR-0002","Örnek Teknoloji","Tedarikçi","Teknoloji",3200m,12750m),new Cari("CR-0003","Örnek Üretim","Müşteri","Sanayi",45000m,15000m),new Cari("CR-0004","Örnek Servis","Müşteri","Hizmet",2750m,2750m)};
    Color teal=Color.FromArgb(64,92,172);
    Color ink=Color.FromArgb(30,40,61);
    Color bg=Color.FromArgb(248,248,247);
    Panel content=new Panel();
    Label title=new Label();
    List<Product> products=new List<Product>{new Product("8690000000011","USB-C şarj kablosu",150m,42m),new Product("8690000000028","Kablosuz mouse",325m,18m),new Product("8690000000035","A4 fotokopi kağıdı",210m,30m)};
    /// <summary>
    /// The basket holds one row per Product object, because AddQuantity merges by reference. Grid
    /// rows are drawn in the same order.
    /// </summary>
    List<BasketRow> basket=new List<BasketRow>();
    /// <summary>
    /// Each sale is stored as [time, description, amount] strings. Report parses index 2 with the
    /// current culture, so an amount in another format throws FormatException.
    /// </summary>
    List<string[]> sales=new List<string[]>();
    string role="Ana bilgisayar";
    string business="Örnek İşletme";
    readonly string profileFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SysaNix","Client012","connection.json");
    readonly HashSet<Control> appearanceControls=new HashSet<Control>();
    readonly List<VisualNavButton> visualNavButtons=new List<VisualNavButton>();
    Func<string,bool> workspaceCloseConfirmation=null;
    readonly Dictionary<string,NavigationView> navigationViews=new Dictionary<string,NavigationView>();

    public App() {
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text="SysaNix — Oturum yönetimi 0.43.20";
        Size=new Size(1450,940);
        MinimumSize=new Size(1000,700);
        StartPosition=FormStartPosition.CenterScreen;
        BackColor=bg;
        Font=new Font("Segoe UI",10F);
        InstallUnifiedAppearance();
        InitData();
        // The --demo argument skips authentication and opens the shell. Otherwise a resumed
        // session ticket is tried first, and the login screen appears only when that fails.
        if(Environment.GetCommandLineArgs().Contains("--demo")) Shell(); else if(!TryResumeTicket()) SecureLogin();
    }

    /// <summary>
    /// The primary flag swaps the fill and text colours. The action runs on every click, with no
    /// guard against repeats.
    /// </summary>
    Button Btn(string text,Action action,bool primary=false) {
        var b=new MotionButton{Primary=primary,Text=text,AutoSize=true,Height=42,MinimumSize=new Size(115,40),FlatStyle=FlatStyle.Flat,BackColor=primary?teal:Color.White,ForeColor=primary?Color.White:ink,Margin=new Padding(5)};
        b.FlatAppearance.BorderColor=Color.FromArgb(210,222,216);
        b.Click+=(s,e)=>action();
        return b;
    }
    Label L(string text,int size=11) { return new Label{Text=text,AutoSize=true,ForeColor=ink,Font=new Font("Segoe UI",(float)size),Margin=new Padding(6,10,6,8)}; }
    FlowLayoutPanel Flow(Control parent,bool vertical=true) { var f=new BufferedWorkspaceFlow{Dock=DockStyle.Fill,FlowDirection=vertical?FlowDirection.TopDown:FlowDirection.LeftToRight,WrapContents=false,AutoScroll=true,Padding=new Padding(25)}; parent.Controls.Add(f); return f; }
    TextBox Input(string text="") { return new TextBox{Text=text,Width=330,Margin=new Padding(6),Font=new Font("Segoe UI",12F)}; }
    void Shell() { ProShell(); }
    /// <summary>
    /// The old tab children are disposed before Clear, because Clear only detaches them. The
    /// heading and session label are always the first two controls, which StartWorkspace relies on,
    /// and a null session caption becomes an empty label.
    /// </summary>
    FlowLayoutPanel Page(string name) {
        var tab=OpenTab(name);
        foreach(var old in tab.Controls.Cast<Control>().ToArray()) old.Dispose();
        tab.Controls.Clear();
        var f=Flow(tab,true);
        f.Controls.Add(L(name,24));
        f.Controls.Add(L(SessionCaption()??"",10));
        StylePageHeading(f);
        FitProfessionalPage(f);
        return f;
    }
    /// <summary>
    /// Each column uses the same string for its name and its header, so cells can be addressed by
    /// header text.
    /// </summary>
    DataGridView Table(string[] columns,int height=250) {
        var g=new BufferedWorkspaceGrid{Width=980,Height=height,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
        foreach(var c in columns) g.Columns.Add(c,c);
        StyleGrid(g);
        InstallGridPreferences(g,columns);
        return g;
    }
    void Navigate(string n) { NavigateWorkspace(n); }
    void Home() { ProHome(); }
    void Stock() { ProStock(); }
    void Sale() { LiveSale(); }
    void Add(Product p) { AddQuantity(p,1m); }
    void AddQuantity(Product p,decimal quantity) {
        // Throws instead of adding when the quantity is zero or negative, or fails QuantityRules
        // for the product's unit.
        if(quantity<=0m||!QuantityRules.Valid(quantity,ProductQuantityUnit(p))) throw new ArgumentException("Pozitif miktar gerekli; kg ürünlerde üç, diğer ürünlerde iki ondalık kullanılabilir.");
        var row=basket.FirstOrDefault(x=>x.Product==p);
        // The stock check uses the basket quantity plus the new amount. With stock 42 and 40
        // already in the basket, adding 3 gives 43 > 42, so the message appears and the basket
        // stays unchanged.
        if((row==null?0m:row.Qty)+quantity>p.Stock){ MessageBox.Show("Yeterli stok yok."); return; }
        if(row==null) basket.Add(new BasketRow{Product=p,Qty=quantity}); else row.Qty+=quantity;
        RefreshBasket();
    }
    /// <summary>
    /// basket is indexed by the grid's current row, which works only because RefreshBasket adds
    /// rows in basket order. A step that would bring the quantity to zero or below is ignored.
    /// </summary>
    void Adjust(int step) {
        if(grid.CurrentRow==null) return;
        var row=basket[grid.CurrentRow.Index];
        if(row.Qty+step<=0m) return;
        if(row.Qty+step>row.Product.Stock){ MessageBox.Show("Stok sınırı aşılamaz."); return; }
        row.Qty+=step;
        RefreshBasket();
    }
    /// <summary>
    /// Each row's gross is computed with the same discount.Value used for the line totals in
    /// RefreshBasket, so the shown total matches the sum of the rows.
    /// </summary>
    decimal Due() { return basket.Sum(x=>TaxMath.Calculate(x.Product.Price*x.Qty,discount.Value,x.Product.VatRate,x.Product.TaxIncluded).Gross); }
    void RefreshBasket() {
        // The customer display is refreshed before the null check, so it stays current even after
        // the sale grid has been disposed.
        RefreshCustomerDisplay();
        if(grid==null||grid.IsDisposed) return;
        grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
        // The template height covers rows added later, and the loop below also sets rows that
        // already exist.
        grid.RowTemplate.Height=52;
        grid.Rows.Clear();
        foreach(var r in basket) grid.Rows.Add(r.Product.Name+(string.IsNullOrWhiteSpace(ProductQuantityUnit(r.Product))?"":" · "+ProductQuantityUnit(r.Product))+"\nKDV %"+r.Product.VatRate.ToString("0.##")+" · "+(r.Product.TaxIncluded?"dahil":"hariç"),r.Qty,r.Product.Price.ToString("N2"),TaxMath.Calculate(r.Qty*r.Product.Price,discount.Value,r.Product.VatRate,r.Product.TaxIncluded).Gross.ToString("N2"));
        grid.Columns[0].DefaultCellStyle.WrapMode=DataGridViewTriState.True;
        foreach(DataGridViewRow row in grid.Rows) row.Height=52;
        sum.Text="Ödenecek toplam   "+Due().ToString("N2")+" ₺";
        RefreshSaleTaxBreakdown();
    }
    void Pay() { LivePay(); }
    void Report(string name) {
        var p=Page(name);
        p.Controls.Add(L("",15));
        var g=Table(new[]{"Saat","Açıklama","Tutar (₺)"},250);
        foreach(var s in sales) g.Rows.Add((object[])s);
        p.Controls.Add(g);
        // The total re-parses the amount strings instead of keeping a running sum.
        p.Controls.Add(L("Toplam: "+sales.Sum(s=>decimal.Parse(s[2])).ToString("N2")+" ₺",19));
        p.Controls.Add(L("",11));
    }
    void Setup() {
        var p=Page("İşletme kurulumu");
        p.Controls.Add(L("",17));
        p.Controls.Add(L("",11));
        var mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=350};
        mode.Items.AddRange(new object[]{"Ana bilgisayar","İstemci"});
        mode.SelectedItem=role;
        p.Controls.Add(mode);
        p.Controls.Add(L("",11));
        var name=Input(business);
        p.Controls.Add(name);
        p.Controls.Add(L("",11));
        var host=Input("");
        p.Controls.Add(host);
        p.Controls.Add(L("",11));
        // The button only copies the selected role and the trimmed name into fields in memory;
        // nothing here writes them to disk.
        p.Controls.Add(Btn("Seçimi önizlemeye uygula",()=>{ role=Convert.ToString(mode.SelectedItem); business=name.Text.Trim(); },true));
    }
    void Devices() { PrinterWorkspace(); }
    void Plan(string name) {
        var p=Page(name);
        // Any name other than the two compared ones gets the production description.
        string text=name=="Cari hesaplar"?"Müşteri ve tedarikçi hesapları, borç/alacak hareketleri, tahsilat ve ödeme.":name=="Teknik servis"?"Cihaz kabulü, IMEI/seri no, arıza kaydı, iş emri, parça ve teslim takibi.":"Ürün reçetesi, iş emri, hammadde tüketimi, üretim girişi ve maliyet takibi.";
        p.Controls.Add(L(text,16));
        p.Controls.Add(L("",11));
        p.Controls.Add(Btn("Çalışma masasına dön",Home));
    }
    void About() {
        var p=Page("Hakkımızda");
        p.Controls.Add(new BrandWordmark{Name="aboutBrandWordmark",Width=340,Height=66});
        p.Controls.Add(L("",23));
        p.Controls.Add(L("",14));
        p.Controls.Add(L("",12));
        p.Controls.Add(L("",11));
        p.Controls.Add(Btn("İnternet sitemiz",()=>Process.Start("https://www.ornek-isletme.example/")));
        p.Controls.Add(L("",11));
    }
}
