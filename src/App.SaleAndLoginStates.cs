/*
 * Holds the per-screen state objects behind the App's sale screen, product picker, sales-profit
 * report, login form and server setup, each keeping references to its controls and the owning App.
 * Event handlers mostly call stored Action fields such as scan, fit, fill, selection, accept and
 * render instead of calling the methods directly. State shared with the App lives on the owner:
 * navigation flags, the data and product lists, the basket, the remote client and the networkBusy
 * flag. SaleToolsLayout stores the height it needs in its bottom panel's Tag, and SalePage.Fit
 * reads a bottom panel's Tag after calling fitTools.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
partial class App
{
    private sealed partial class SaleNavigationWatch
    {
        /// <summary>
        /// Hides navigation while the sale tab is selected and the client width is under 1100,
        /// remembering navOpen so it can be restored. Example: width 1000 with navOpen true stores
        /// true and closes navigation; widening to 1200 reopens it.
        /// </summary>
        public void Adjust()
        {
            // The handler can still fire while the form, tabs or page are being torn down, so it
            // does nothing in that case.
            if(owner.frame==null||owner.frame.IsDisposed||owner.tabs==null||page.IsDisposed)return;
            bool compact=owner.tabs.SelectedTab==page&&owner.ClientSize.Width<1100;
            // Acts only on a transition, so the saved navigation state is never overwritten by the
            // false value this method itself forced.
            if(compact==owner.compactNavigationMode)return;
            if(compact){owner.navigationBeforeCompact=owner.navOpen;owner.compactNavigationMode=true;owner.navOpen=false;}
            else{owner.compactNavigationMode=false;owner.navOpen=owner.navigationBeforeCompact;}
            owner.ApplyNavigationState();
        }
        /// <summary>
        /// Goes through the adjust delegate rather than calling Adjust directly.
        /// </summary>
        public void OnChanged(object s,EventArgs e){adjust();}
        /// <summary>
        /// Unhooks the shared listener from resize and tab changes, and clears the owner's fields
        /// only if this page is still the registered owner, so a newer watch is left alone.
        /// </summary>
        public void OnPageDisposed(object s,EventArgs e)
        {
            owner.SizeChanged-=listener;
            // At teardown the tabs control may already be disposed, and touching its events then
            // is skipped.
            if(!ownerTabs.IsDisposed)ownerTabs.SelectedIndexChanged-=listener;
            if(owner.saleNavigationOwner==page)
            {
                owner.saleNavigationOwner=null;owner.saleNavigationListener=null;owner.saleNavigationTabs=null;
                // If the page goes away while compact, navigation returns to the state remembered
                // on entry.
                if(owner.compactNavigationMode){owner.compactNavigationMode=false;owner.navOpen=owner.navigationBeforeCompact;owner.ApplyNavigationState();}
            }
        }
    }
    /// <summary>
    /// Lays the sale tool buttons out in a grid that follows the bottom panel's width; lastWidth
    /// and lastColumns cache the previous pass so unchanged sizes cost nothing.
    /// </summary>
    private sealed class SaleToolsLayout
    {
        public List<Button> buttons;
        public Control catalog;
        public TableLayoutPanel table;
        public Dictionary<Button,string> toolCaptions;
        public TableLayoutPanel filters;
        public int lastWidth;
        public int lastColumns;
        public App owner;
        public FlowLayoutPanel bottom;
        /// <summary>
        /// Moves the shared catalog control into a modal dialog. FormClosing puts it back, hidden,
        /// into the bottom panel before the finally block disposes the dialog, which would
        /// otherwise dispose the catalog along with it.
        /// </summary>
        public void ProductSearchDialog()
        {
            var dialog = new Form{Text="Ürün seçimi",Size=new Size(740,450),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false};
            try
            {
                catalog.Visible=true; catalog.Dock=DockStyle.Fill; dialog.Controls.Add(catalog);
                dialog.FormClosing+=delegate{dialog.Controls.Remove(catalog);catalog.Dock=DockStyle.None;catalog.Visible=false;bottom.Controls.Add(catalog);};
                dialog.ShowDialog(owner);
            }
            finally{dialog.Dispose();}
        }
        /// <summary>
        /// Columns are width/108 below 620 and width/125 above, clamped to 2 through 6. Example:
        /// width 500 gives 4 columns and, with 10 buttons, (10+3)/4 = 3 rows; width 900 gives 7,
        /// clamped to 6.
        /// </summary>
        public void AdjustSalesButtonLayout()
        {
            int width=Math.Max(1,bottom.ClientSize.Width);
            // Width is the only trigger for a relayout.
            if(width==lastWidth) return;
            int columns=Math.Max(2,Math.Min(6,width/(width<620?108:125)));
            int rows=(buttons.Count+columns-1)/columns;
            bottom.SuspendLayout(); table.SuspendLayout();
            try
            {
                // The grid is rebuilt only when the column count changes; fonts and captions below
                // are updated on every width change.
                if(columns!=lastColumns)
                {
                    table.ColumnStyles.Clear();table.RowStyles.Clear();
                    table.ColumnCount=columns;table.RowCount=rows;
                    for(int i=0;i<columns;i++)table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
                    for(int i=0;i<rows;i++)table.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
                    for(int i=0;i<buttons.Count;i++)
                    {
                        if(buttons[i].Parent!=table)table.Controls.Add(buttons[i]);
                        // Buttons fill row by row: with 4 columns, button 5 lands in column 1, row
                        // 1.
                        table.SetCellPosition(buttons[i],new TableLayoutPanelCellPosition(i%columns,i/columns));
                    }
                    lastColumns=columns;
                }
                foreach(var b in buttons)
                {
                    // Below 720 the compact font is used and captions wrap onto two lines. Every
                    // button needs an entry in toolCaptions, because the indexer throws for a
                    // missing key.
                    b.Font=width<720?compactSaleToolFont:normalSaleToolFont;
                    b.Text=width<720?toolCaptions[b].Replace(" · F","\nF").Replace("Miktarı düzenle","Miktarı\ndüzenle"):toolCaptions[b];
                }
                table.Size=new Size(width,rows*40);
                filters.Width=width;
                // Tag is the height the panel needs, rows*40 plus 34; 3 rows give 154. lastWidth
                // is stored last, so a failed pass is retried on the next call.
                bottom.Tag=rows*40+34;lastWidth=width;
            }
            finally{table.ResumeLayout(true);bottom.ResumeLayout(true);}
        }
    }
    /// <summary>
    /// Predicate holder for LINQ queries; IsFirstMatch needs matches to contain at least one card.
    /// </summary>
    private sealed class BarcodeLookup
    {
        public string query;
        public List<ItemCard> matches;
        public bool HasBarcode(ItemCard x){return x.Barcode==query;}
        public bool IsFirstMatch(Product x){return x.Id==matches[0].Id;}
    }
    private sealed class SaleInputContext
    {
        public App owner;
        public TextBox input;
    }
    private sealed class PickerDialog
    {
        public Form dialog;
    }
    /// <summary>
    /// State of the product search dialog. The filling flag keeps row changes made while the grid
    /// is rebuilt from running selection updates.
    /// </summary>
    private sealed class ProductPicker
    {
        public PickerDialog holder;
        public SaleInputContext context;
        public TextBox search;
        public DataGridView results;
        public Label info;
        public NumericUpDown qty;
        public Button choose;
        public bool filling;
        public int total;
        public Action selection;
        public Action fill;
        public Action accept;
        public void UpdateSelection()
        {
            // Clearing and adding rows in Fill raises selection events; these are skipped and
            // selection runs once afterwards.
            if(filling)return;
            var row=results.CurrentRow;
            // Column 0 holds the item Id as a string; the card is found in data.Items, then the
            // Product with the same Id.
            ItemCard item=row==null?null:context.owner.data.Items.FirstOrDefault(x=>x.Id==(string)row.Cells[0].Value);
            Product product=item==null?null:context.owner.products.FirstOrDefault(x=>x.Id==item.Id);
            // Both stock and price must be positive for choose and quantity to be enabled;
            // otherwise the info text below says which is missing.
            bool sellable=product!=null&&product.Stock>0&&product.Price>0;
            choose.Enabled=sellable;qty.Enabled=sellable;
            if(item!=null)
            {
                QuantityRules.Configure(qty,item.Unit);
                // Minimum is the unit's step, and maximum is never below it even when stock is
                // smaller. For example, with a step of 0.5 and stock 0.3 the maximum becomes 0.5;
                // the start value is 1 clamped into the range.
                qty.Minimum=QuantityRules.Step(item.Unit);
                qty.Maximum=Math.Max(qty.Minimum,product==null?qty.Minimum:product.Stock);
                qty.Value=Math.Max(qty.Minimum,Math.Min(1m,qty.Maximum));
            }
            // Messages are checked in order: no row (split on whether any match exists), product
            // missing, no stock, no price, then the match count with a note when over 200.
            info.Text=item==null
                ?(total==0?"Eşleşen ürün yok. Aramayı değiştirin; stok ve fiyatlar değiştirilmedi.":"Bir ürün seçin.")
                :product==null?"Ürün listesi yenilenmeli."
                :product.Stock<=0?"Ürün bulundu, fakat Merkez stoğu yok. Yönetici stok girişini kontrol etmeli."
                :product.Price<=0?"Ürün bulundu, fakat satış fiyatı girilmemiş. Yönetici Kartı düzenle → Fiyat bilgileri bölümünden belirlemeli."
                :total+" eşleşme"+(total>200?" (ilk 200 gösteriliyor; aramayı daraltın)":"")+" · Enter veya çift tıklama ile seçin. Stok ve fiyatlar kayıtlı karttan alınır.";
        }
        /// <summary>
        /// Runs the search, records the full match count in total, but shows only the first 200
        /// rows. Stock is 0 when no Product exists, and the last column is a status text.
        /// </summary>
        public void Fill()
        {
            filling=true;
            try
            {
                List<ItemCard> matches=SaleProductSearch.Find(context.owner.data.Items,search.Text).Select(m=>m.Resolved).ToList();
                total=matches.Count;
                results.Rows.Clear();
                foreach(var item in matches.Take(200))
                {
                    Product product=context.owner.products.FirstOrDefault(x=>x.Id==item.Id);
                    decimal stock=product==null?0:product.Stock;
                    // Items with no unit are shown with a default unit caption.
                    results.Rows.Add(item.Id,item.Name,item.Barcode,stock,item.Unit??"Adet",item.Price,stock<=0?"Stok yok":item.Price<=0?"Fiyat girilmemiş":"Satılabilir");
                }
            }
            finally{filling=false;}
            // Called after filling is reset, so the selection pass is not skipped.
            selection();
        }
        /// <summary>
        /// choose is enabled only when UpdateSelection found a sellable Product for the current
        /// row, so the First lookup below finds it.
        /// </summary>
        public void Accept()
        {
            if(!choose.Enabled||results.CurrentRow==null)return;
            Product product=context.owner.products.First(x=>x.Id==(string)results.CurrentRow.Cells[0].Value);
            context.owner.AddQuantity(product,qty.Value);
            context.input.Clear();
            // DialogResult is set before Close so the caller of ShowDialog sees OK.
            holder.dialog.DialogResult=DialogResult.OK;
            holder.dialog.Close();
        }
        public void OnChoose(object s,EventArgs e){accept();}
        public void OnSelectionChanged(object s,EventArgs e){selection();}
        public void OnCellDoubleClick(object s,DataGridViewCellEventArgs e){if(e.RowIndex>=0)accept();}
        /// <summary>
        /// SuppressKeyPress stops the grid's default move to the next row, so Enter picks the
        /// current row.
        /// </summary>
        public void OnResultsKeyDown(object s,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.Handled=true;e.SuppressKeyPress=true;accept();}}
        public void OnSearchChanged(object s,EventArgs e){fill();}
        /// <summary>
        /// Enter in the search box moves to the results instead of picking, so the user confirms
        /// with a second Enter.
        /// </summary>
        public void OnSearchKeyDown(object s,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.Handled=true;e.SuppressKeyPress=true;results.Focus();}}
        public void FocusResults(object s,EventArgs e){results.Focus();}
    }
    /// <summary>
    /// Gross-profit grid for a date range and the current trade role, re-rendered when either date
    /// changes.
    /// </summary>
    private sealed class LegacySalesProfitPage
    {
        public TurkishDateTimePicker start;
        public TurkishDateTimePicker end;
        public Label summary;
        public DataGridView rows;
        public Action render;
        public App owner;
        public void Render()
        {
            // Clearing before the try means a failed build leaves an empty grid with the error
            // text in the summary.
            rows.Rows.Clear();
            try
            {
                SalesProfitReport report=SalesProfit.Build(owner.data,start.Value,end.Value,owner.CurrentTradeRole);
                foreach(SalesProfitRow r in report.Rows)
                    rows.Rows.Add(r.Date.ToString("dd.MM.yyyy HH:mm"),r.Product,r.Kind,r.Quantity,r.NetSales,r.Cost.HasValue?(object)r.Cost.Value:"Bilinmiyor",r.Profit.HasValue?(object)r.Profit.Value:"Hesaplanamadı");
                // When some rows have unknown cost, the profit label changes to say it covers only
                // sales whose cost is known.
                summary.Text="Net satış: "+report.NetSales.ToString("N2")+" ₺ · Bilinen maliyet: "+report.KnownCost.ToString("N2")+" ₺ · "
                    +(report.UnknownCount>0?"Yalnız maliyeti bilinen satışların brüt kârı: ":"Brüt kâr: ")+report.KnownProfit.ToString("N2")
                    +" ₺\nMaliyeti bilinmeyen satır: "+report.UnknownCount+". Eski satışlara bugünkü alış fiyatı uygulanmaz; iadeler satışın kayıtlı maliyetini geri alır.";
            }
            catch(Exception ex){summary.Text=ex.Message;}
        }
        public void OnStartChanged(object s,EventArgs e){render();}
        public void OnEndChanged(object s,EventArgs e){render();}
        /// <summary>
        /// When connected to a server, data is reloaded first so the report reflects the current
        /// remote data.
        /// </summary>
        public void Refresh()
        {
            if(owner.remote!=null)owner.LoadRemote();
            render();
        }
        public void Export(){owner.ExportGrid(rows,"Satis-Brut-Kar");}
    }
    private sealed class SalePage
    {
        public Control page;
        public TableLayoutPanel layout;
        public BarcodeInput barcode;
        public Action scan;
        public TableLayoutPanel payment;
        public TableLayoutPanel actions;
        public Button cardSale;
        public Button pay;
        public FlowLayoutPanel bottom;
        public Action fitTools;
        public bool fitting;
        public Action fit;
        public EventHandler ready;
        public App owner;
        /// <summary>
        /// TryFindSaleProduct handles the input first and returns early when it succeeds; otherwise
        /// the text is decoded into an item and quantity. A missing product makes First throw,
        /// which the catch reports.
        /// </summary>
        public void Scan()
        {
            try
            {
                if(owner.TryFindSaleProduct(barcode.Text,barcode))return;
                ScannedItem decoded=owner.data.DecodeBarcode(barcode.Text);
                Product product=owner.products.First(x=>x.Id==decoded.Item);
                owner.AddQuantity(product,decoded.Qty);
                barcode.Clear();
            }
            catch(Exception ex){MessageBox.Show(ex.Message,"Barkod okunamadı");}
            // Reached after a decoded sale or a failure, but not after the early return above.
            barcode.Focus();
        }
        public void OnScan(object s,EventArgs e){scan();}
        public void SubmitBarcode(){barcode.Submit();}
        public void RestoreBarcodeFocus(object s,EventArgs e){if(!barcode.IsDisposed)barcode.Focus();}
        public void ReturnBarcodeFocus(object s,EventArgs e){if(!barcode.IsDisposed)barcode.Focus();}
        /// <summary>
        /// Changing row and column sizes raises resize and layout events that call fit again; the
        /// fitting flag blocks that re-entry.
        /// </summary>
        public void Fit()
        {
            if(fitting||layout.IsDisposed||!layout.Visible)return;
            fitting=true;
            try
            {
                bool compact=layout.ClientSize.Height<520;
                layout.RowStyles[0].Height=compact?54:64;
                layout.RowStyles[3].Height=compact?170:166;
                layout.RowStyles[1].Height=compact?38:58;
                layout.Padding=new Padding(compact?8:16);
                payment.Padding=new Padding(compact?4:12);
                // The side column is 32% of the width clamped to 290–340. Width 1000 gives 320,
                // and width 800 gives 256, raised to 290.
                float side=Math.Max(290f,Math.Min(340f,layout.ClientSize.Width*0.32f));
                // Assigned only when different, to avoid an extra layout pass.
                if(layout.ColumnStyles[1].Width!=side)layout.ColumnStyles[1].Width=side;
                // Width for the card button's text; side 320 gives (320-32)/2 = 144.
                int half=Math.Max(110,(int)(side-32f)/2);
                // Heights are measured with word wrap so long captions and totals fit, with
                // padding added and minimums enforced.
                int cardHeight=Math.Max(64,TextRenderer.MeasureText(cardSale.Text,cardSale.Font,new Size(half-10,int.MaxValue),TextFormatFlags.WordBreak).Height+22);
                int sumHeight=Math.Max(compact?44:64,TextRenderer.MeasureText(owner.sum.Text,owner.sum.Font,new Size(Math.Max(180,(int)side-24),int.MaxValue),TextFormatFlags.WordBreak).Height+10);
                int payHeight=Math.Max(compact?36:44,TextRenderer.MeasureText(pay.Text,pay.Font,new Size(Math.Max(180,(int)side-32),int.MaxValue),TextFormatFlags.WordBreak).Height+16);
                actions.RowStyles[0].Height=sumHeight;
                actions.RowStyles[1].Height=cardHeight;
                actions.RowStyles[2].Height=payHeight;
                // The payment row holds the three action rows, so its height is their sum.
                payment.RowStyles[2].Height=sumHeight+cardHeight+payHeight;
                owner.discount.Width=Math.Max(140,(int)side-42);
                if(fitTools!=null)
                {
                    fitTools();
                    // Row 3 takes the tool panel's reported height plus 6; a null Tag converts to
                    // 0.
                    layout.RowStyles[3].Height=Convert.ToInt32(bottom.Tag)+6;
                }
            }
            finally{fitting=false;}
        }
        public void OnResized(object s,EventArgs e){fit();}
        /// <summary>
        /// Fit returns when the layout is hidden, so only the change to visible triggers it.
        /// </summary>
        public void OnVisibleChanged(object s,EventArgs e){if(layout.Visible)fit();}
        public void OnShown(object s,EventArgs e){fit();}
        public void OnTextChanged(object s,EventArgs e){fit();}
        public void OnReady(object s,EventArgs e){if(!barcode.IsDisposed&&barcode.CanFocus)barcode.Focus();}
        public void OnDisposed(object s,EventArgs e){page.Enter-=ready;}
    }
    private sealed class LoginPage
    {
        public FlowLayoutPanel f;
        public FlowLayoutPanel advanced;
        public TextBox host;
        public NumericUpDown port;
        public TextBox tenant;
        public TextBox pin;
        public TextBox user;
        public TextBox password;
        public Label status;
        public CheckBox remember;
        public CheckBox mfaToggle;
        public TextBox mfa;
        public Control mfaLabel;
        public Button login;
        public App owner;
        /// <summary>
        /// Unchecking clears any stored login immediately, not only at the next sign-in.
        /// </summary>
        public void OnRememberChanged(object s,EventArgs e){if(!remember.Checked)owner.RememberStore.Clear();}
        /// <summary>
        /// Hiding the code field also clears it, since OnLogin sends mfa.Text whether or not it is
        /// visible.
        /// </summary>
        public void OnMfaToggled(object s,EventArgs e){mfa.Visible=mfaLabel.Visible=mfaToggle.Checked;if(!mfaToggle.Checked)mfa.Clear();}
        /// <summary>
        /// networkBusy stops a second login from starting while one is in progress. Control values
        /// are read on the UI thread before Task.Run, because the worker must not touch controls.
        /// </summary>
        public async void OnLogin(object s,EventArgs e)
        {
            if(owner.networkBusy)return;
            owner.networkBusy=true;login.Enabled=false;status.Text="Sunucuya bağlanılıyor…";
            try
            {
                var p=new ConnectionProfile{Host=host.Text.Trim(),Port=(int)port.Value,Tenant=tenant.Text.Trim(),Fingerprint=pin.Text.Trim()};
                var c=new BusinessClient(p);
                string username=user.Text.Trim(),secret=password.Text,second=mfa.Text.Trim();bool keep=remember.Checked;
                await Task.Run(()=>{c.Login(username,secret,second);
                    // The remembered token is stored with an expiry 30 days after the current UTC
                    // time.
                    if(keep){var remembered=c.Require(new ApiRequest{Op="remember-create"});owner.RememberStore.Save(new RememberedLoginFile{Profile=p,Name=c.Name,Token=remembered.Token,ExpiresUtc=DateTime.UtcNow.AddDays(30)});}
                    else owner.RememberStore.Clear();});
                password.Clear();
                // The profile is written only after a successful login, creating its folder first.
                Directory.CreateDirectory(Path.GetDirectoryName(owner.profileFile));File.WriteAllText(owner.profileFile,WireJson.Encode(p),Encoding.UTF8);
                owner.remote=c;owner.role="Sunucu bağlantısı";
                // A locked license shows the lock page and stops before any business data is
                // loaded; finally still resets the busy flag.
                if(c.License!=null&&!c.License.CanUse){owner.LicenseLockedPage(c.License);return;}
                // Loading new data drops the basket and retained discount before the shell is
                // built.
                owner.data=c.Current.Data;owner.business=owner.data.Business;owner.basket.Clear();owner.retainedDiscount=0;owner.SyncItems();owner.Shell();owner.ArmLicenseTimer();
                if(File.Exists(owner.pendingFile))MessageBox.Show("Önceki oturumdan doğrulanacak işlem var. 'İşlemi doğrula' ile sunucu sonucunu alın. Yeni kayıt bu doğrulama tamamlanana kadar açılmaz.","İşlem doğrulaması");
            }
            catch(Exception ex){status.Text="Bağlantı kurulamadı: "+ex.Message;}
            finally{owner.networkBusy=false;if(!login.IsDisposed)login.Enabled=true;}
        }
        public void ImportProfile()
        {
            // The BusinessClient constructor runs before any field is set, so if it throws the
            // fields stay unchanged and the error is shown.
            using(var d=new OpenFileDialog{Filter="Bağlantı profili|*.json"})if(d.ShowDialog(owner)==DialogResult.OK)try{var p=WireJson.Decode<ConnectionProfile>(File.ReadAllText(d.FileName));new BusinessClient(p);host.Text=p.Host;port.Value=p.Port;tenant.Text=p.Tenant;pin.Text=p.Fingerprint;}catch(Exception ex){MessageBox.Show(ex.Message);}
        }
        public void Recover()
        {
            try{owner.AccountRecoveryDialog(new ConnectionProfile{Host=host.Text.Trim(),Port=(int)port.Value,Tenant=tenant.Text.Trim(),Fingerprint=pin.Text.Trim()},user.Text.Trim());}catch(Exception ex){MessageBox.Show(ex.Message);}
        }
        /// <summary>
        /// After toggling, the form is laid out again and scrolled back to the top.
        /// </summary>
        public void ToggleAdvanced(){advanced.Visible=!advanced.Visible;f.PerformLayout();f.AutoScrollPosition=Point.Empty;}
    }
    private sealed class SetupDialog
    {
        public Form dialog;
    }
    private sealed partial class ServerSetup
    {
        public SetupDialog holder;
        public TextBox name;
        public TextBox tenant;
        public TextBox user;
        public TextBox password;
        public TextBox again;
        public TextBox root;
        public NumericUpDown port;
        public CheckBox lan;
        public Label info;
        public Button create;
        public App owner;
        /// <summary>
        /// Matches services by one fixed service name.
        /// </summary>
        private static bool IsPackagedService(ServiceController x){return x.ServiceName=="SysaNix";}
        /// <summary>
        /// Carries the values gathered by the setup form to ServiceProvision.Create, which returns
        /// the resulting ConnectionProfile.
        /// </summary>
        internal sealed class Provisioning
        {
            public ServerSetup setup;
            public SetupDialog holder;
            public string folder;
            public string tenant;
            public string business;
            public string user;
            public string password;
            public int port;
            public bool network;
            public ConnectionProfile Create(){return ServiceProvision.Create(folder,tenant,business,user,password,port,network);}
        }
    }
}
