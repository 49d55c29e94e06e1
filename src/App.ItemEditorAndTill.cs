/*
 * Builds several parts of the main window: the product stock-card editor, the cashier's
 * function-key shortcuts, the cash-shift page, the compact login window, CSV export of grids, the
 * customer-facing basket display and the customer portal sharing dialog. The product editor copies
 * an ItemCard into tabbed controls and keeps the sale price in step with the chosen condition. It
 * writes the values back through Save and, for a new product, then records an opening stock
 * movement. InstallCashierShortcuts fills cashierShortcuts and cashierShortcutPage, and
 * ProcessCmdKey passes every command key to RunCashierShortcut. EnterCompactLogin and
 * RestoreWorkspaceSize share compactLogin, rememberedWorkspace and workspaceWasMaximized, so they
 * work as a pair.
 */
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic; using System.Linq; using System.IO;

partial class App:Form
{
    // ── Stok kartı: önce ne girileceği, altta ürün önizlemesi ──
    private void ItemEditor(ItemCard p,bool stay=false){
        // editorTitle is checked with SelectExistingEditor before anything is built, and is later
        // passed to ShowWorkspaceEditor. When SelectExistingEditor returns true, no second window
        // is created.
        string editorTitle=p==null?"Yeni ürün":"Ürün · "+p.Name;
        if(SelectExistingEditor(editorTitle))return;
        Form d=CardWindow(p==null?"Yeni stok kartı":"Stok kartı / "+p.Name);
        FlowLayoutPanel buttons; TabControl tabs=CardTabs(d,p==null?"Yeni ürün ekle":"Ürünü düzenle",out buttons);
        TableLayoutPanel general=CardTab(tabs,"Genel bilgiler"),fiyat=CardTab(tabs,"Fiyat bilgileri"),depo=CardTab(tabs,"Depo / stok");
        // The code field is always read-only. A new card shows placeholder text, and its Id is
        // assigned at save time from RecordId.ProductFromBarcode.
        TextBox code=CardText(general,"Stok kodu",p==null?"Kayıtta otomatik oluşur":p.Id);
        code.ReadOnly=true;
        TextBox name=CardText(general,"Ürün adı *",p==null?"":p.Name), barc=CardText(general,"Barkod *",p==null?"":p.Barcode);
        ComboBox unit=CardChoice(general,"Birim (kg: 3 ondalık, diğerleri: 2)",new[]{"Adet","Kg","Metre","Litre","Paket","Kutu"},p==null?"Adet":p.Unit);
        TextBox category=CardText(general,"Kategori / grup",p==null?"":p.Category);
        TextBox brand=CardText(general,"Marka",p==null?"":p.Brand);
        TextBox model=CardText(general,"Model",p==null?"":p.Model);
        ComboBox condition=CardChoice(general,"Ürün durumu",new[]{"Sıfır","İkinci el","Yenilenmiş","Arızalı"},p==null?"Sıfır":p.Condition);
        NumericUpDown sell=CardNumber(fiyat,"Satış fiyatı (₺ / birim)",p==null?0:p.Price,100000000);
        // The first Label in the sale-price cell is the field caption. It is relabelled whenever
        // the unit changes, so choosing Kg shows "Satış fiyatı (₺ / Kg)".
        Label saleUnitLabel=sell.Parent.Controls.OfType<Label>().First();
        Action updateSaleUnitLabel=()=>saleUnitLabel.Text="Satış fiyatı (₺ / "+unit.Text+")";
        updateSaleUnitLabel();
        unit.SelectedIndexChanged+=(s,e)=>updateSaleUnitLabel();
        NumericUpDown buy=CardNumber(fiyat,"Alış fiyatı (₺) — yalnız yönetici",p==null?0:p.PurchasePrice,100000000);
        // The box starts ticked if the stored cost flag is set or the purchase price is above
        // zero. A cost of 0 counts as entered only when the flag was saved.
        CheckBox buyKnown=new CheckBox{Text="Alış maliyeti girildi (0 TL dahil)",Checked=p!=null&&(p.PurchaseCostEntered||p.PurchasePrice>0),AutoSize=true};
        Cell(fiyat,"Maliyet durumu",buyKnown,false);
        CheckBox buyIncluded=new CheckBox{Text="Alış fiyatı KDV dahil",Checked=p!=null&&p.PurchaseTaxIncluded,AutoSize=true};
        Cell(fiyat,"Alış fiyat türü",buyIncluded,false);
        NumericUpDown buyVat=CardNumber(fiyat,"Alış KDV oranı (%)",p==null?0:p.PurchaseVatRate,100);
        // Editing the purchase price sets the box to whether the value is nonzero. Typing 0 clears
        // it, so a real zero cost must be ticked again afterwards.
        buy.ValueChanged+=(s,e)=>buyKnown.Checked=buy.Value!=0;
        // Hiding each control's parent cell hides its caption as well. For any role other than
        // Yönetici, the Save step below also keeps the stored purchase values unchanged.
        foreach(var buyControl in new Control[]{buy,buyKnown,buyIncluded,buyVat})buyControl.Parent.Visible=CurrentTradeRole=="Yönetici";
        // If a card has no NewPrice and its condition is empty or Sıfır, its sale price is shown
        // as the new-item price. Otherwise NewPrice is used.
        NumericUpDown zero=CardNumber(fiyat,"Sıfır ürün fiyatı (₺)",p==null?0:p.NewPrice==0&&(p.Condition==null||p.Condition=="Sıfır")?p.Price:p.NewPrice,100000000);
        NumericUpDown used=CardNumber(fiyat,"İkinci el fiyatı (₺)",p==null?0:p.UsedPrice,100000000);
        NumericUpDown renewed=CardNumber(fiyat,"Yenilenmiş fiyatı (₺)",p==null?0:p.RenewedPrice,100000000);
        NumericUpDown faulty=CardNumber(fiyat,"Arızalı ürün fiyatı (₺)",p==null?0:p.FaultyPrice,100000000);
        NumericUpDown vat=CardNumber(fiyat,"KDV oranı (%) — uygun oranı girin",p==null?0:p.VatRate,100);
        CheckBox included=new CheckBox{Text="Fiyatlar KDV dahil",Checked=p!=null&&p.TaxIncluded,AutoSize=true};
        Cell(fiyat,"Fiyat türü",included,false);
        // Zero VAT must stay a deliberate choice.
        InstallZeroVatChoice(fiyat,vat);
        InstallCategoryVatSuggestion(fiyat,category,vat,p!=null);
        InstallProductCardPreview(d,sell,vat,included,name,barc);
        // syncing stops handlers from re-entering each other. choosePrice sets sell.Value, which
        // raises sell.ValueChanged, and that handler writes a condition price, which would call
        // choosePrice again without this flag.
        bool syncing=false;Action choosePrice=()=>{if(syncing)return;syncing=true;
            // Unconfigured used and refurbished prices mean "same as zero", not silent 0.
            decimal u=used.Value>0?used.Value:zero.Value,rn=renewed.Value>0?renewed.Value:zero.Value;
            // Example: condition İkinci el, used 0, zero 500 gives a sale price of 500. Arızalı
            // always takes the faulty value, even when it is 0.
            sell.Value=condition.Text=="Arızalı"?faulty.Value:condition.Text=="İkinci el"?u:condition.Text=="Yenilenmiş"?rn:zero.Value;
            syncing=false;};
        condition.SelectedIndexChanged+=(s,a)=>choosePrice();
        zero.ValueChanged+=(s,a)=>choosePrice();used.ValueChanged+=(s,a)=>choosePrice();renewed.ValueChanged+=(s,a)=>choosePrice();
        faulty.ValueChanged+=(s,a)=>choosePrice();
        // This runs in the reverse direction: the edited sale price is written into the field for
        // the current condition, then choosePrice runs again. Example: with İkinci el, setting the
        // sale price to 0 makes used 0, and choosePrice then sets the sale price back to
        // zero.Value.
        sell.ValueChanged+=(s,a)=>{if(syncing)return;
            syncing=true;(condition.Text=="Arızalı"?faulty:condition.Text=="İkinci el"?used:condition.Text=="Yenilenmiş"?renewed:zero).Value=sell.Value;syncing=false;choosePrice();};
        // Opening stock is a movement, not a product attribute. An existing
        // product's total is changed with a documented count/in/out movement.
        NumericUpDown opening=CardNumber(depo,"Merkez açılış miktarı",p==null?0:p.Opening,1000000);
        // The opening quantity can only be entered for a new product, because it becomes the
        // single Opening movement recorded after the first save.
        opening.Enabled=p==null;
        NumericUpDown min=CardNumber(depo,"Minimum stok (takip amaçlı)",p==null?0:p.MinimumStock,1000000);
        // Both quantity fields follow the unit's decimal rules. They are set now and set again on
        // every unit change.
        QuantityRules.Configure(opening,unit.Text);QuantityRules.Configure(min,unit.Text);
        unit.SelectedIndexChanged+=(s,e)=>{QuantityRules.Configure(opening,unit.Text);QuantityRules.Configure(min,unit.Text);};
        // Each warehouse gets a read-only box showing the current stock from data.Stock, with up
        // to three decimals. A new product shows 0.
        foreach(WarehouseCard w in data.Warehouses){TextBox stock=CardText(depo,w.Name+" mevcut stok",p==null?"0":data.Stock(p.Id,w.Id).ToString("0.###"));stock.ReadOnly=true;}
        TextBox shelf=CardText(depo,"Raf / konum",p==null?"":p.Shelf);TextBox notes=MemoTab(tabs,"Notlar",p==null?"":p.Notes);
        buttons.Controls.Add(Btn("Vazgeç",d.Close,false));
        // Name, barcode and a nonzero sale price are required, and a failure throws into the
        // catch, which shows a warning and leaves the editor open. The barcode is compared
        // ordinally against every other product, and the user may confirm a duplicate. A new card
        // is added to data.Items inside Save, and after a non-null result gets an Opening movement
        // in the first warehouse at its purchase price.
        buttons.Controls.Add(Btn("Kaydet",()=>{try{if(name.Text.Trim().Length==0||barc.Text.Trim().Length==0||sell.Value==0)throw new Exception("Ürün adı, barkod ve satış fiyatı zorunludur.");string newBarcode=barc.Text.Trim();ItemCard conflict=data.Products.FirstOrDefault(o2=>(p==null||o2.Id!=p.Id)&&string.Equals(o2.Barcode,newBarcode,StringComparison.Ordinal));if(conflict!=null&&!Confirm("Bu barkod başka ürüne ait: "+conflict.Name+"."))return;ItemCard saved=Save(()=>{ItemCard r=p??new ItemCard{Id=RecordId.ProductFromBarcode(barc.Text),Opening=opening.Value};r.Name=name.Text.Trim();r.Barcode=barc.Text.Trim();r.Category=category.Text.Trim();r.Brand=brand.Text.Trim();r.Model=model.Text.Trim();r.Unit=unit.Text;r.Price=sell.Value;
                // For roles other than Yönetici, each purchase field is assigned its own current
                // value, so the hidden controls never overwrite a stored cost.
                r.PurchasePrice=CurrentTradeRole=="Yönetici"?buy.Value:r.PurchasePrice;r.PurchaseCostEntered=CurrentTradeRole=="Yönetici"?buyKnown.Checked||buy.Value>0:r.PurchaseCostEntered;r.PurchaseTaxIncluded=CurrentTradeRole=="Yönetici"?buyIncluded.Checked:r.PurchaseTaxIncluded;r.PurchaseVatRate=CurrentTradeRole=="Yönetici"?buyVat.Value:r.PurchaseVatRate;
                r.Condition=condition.Text;r.NewPrice=zero.Value;r.UsedPrice=used.Value;r.RenewedPrice=renewed.Value;r.FaultyPrice=faulty.Value;r.VatRate=vat.Value;
                r.TaxIncluded=included.Checked;r.MinimumStock=min.Value;r.Shelf=shelf.Text.Trim();r.Notes=notes.Text.Trim();r.Opening=opening.Value;if(p==null)data.Items.Add(r);return r;});if(p==null&&saved!=null)RecordStockMovement(saved.Id,data.Warehouses.First().Id,StockMovementTypes.Opening,opening.Value,saved.PurchasePrice,DateTime.Now," ");if(saved!=null){d.DialogResult=DialogResult.OK;d.Close();}}catch(Exception x){Alert(x.Message,MessageBoxIcon.Warning);}},true)); ApplyProfessionalEditor(d);ShowWorkspaceEditor(d,editorTitle);
    }
    // Kasa ekranı
    private void InstallCashierShortcuts(TabPage page,TextBox barcode,Button cash,Button card,Button other,FlowLayoutPanel bottom)
    {
        // Earlier bindings are cleared, and the page is stored so that shortcuts fire only while
        // this tab is selected.
        cashierShortcutPage=page;cashierShortcuts.Clear();
        cash.Text="Peşin sat\nF1";card.Text="Kredi kartıyla\nsat · F2";other.Text="Diğer ödeme / veresiye · F10";
        cash.AccessibleName="F1 Peşin sat";card.AccessibleName="F2 Kredi kartıyla sat";barcode.AccessibleName+=" · F3";
        cashierShortcuts[Keys.F1]=cash.PerformClick;cashierShortcuts[Keys.F2]=card.PerformClick;
        // F3 focuses the barcode box, and F4 runs the product search on the form's grid.
        cashierShortcuts[Keys.F3]=()=>barcode.Focus();cashierShortcuts[Keys.F4]=()=>SearchProducts(grid);
        cashierShortcuts[Keys.F10]=other.PerformClick;cashierShortcuts[Keys.F11]=PrintLastRetailReceipt;
        string[] names={"Adet +","Adet −","Satırı kaldır","Beklet","Bekleyenler"};Keys[] keys={Keys.F5,Keys.F6,Keys.F7,Keys.F8,Keys.F9};
        // Bottom buttons are found by their text prefix before the key suffix is added. For
        // example, "Beklet" becomes "Beklet · F8" and is bound to F8.
        for(int i=0;i<names.Length;i++){Button button=FindButtons(bottom).First(b=>b.Text.StartsWith(names[i],StringComparison.Ordinal));Keys key=keys[i];button.Text+=" · "+key.ToString();button.AccessibleName=key.ToString()+" "+names[i];cashierShortcuts[key]=button.PerformClick;}
        // The ToolTip instance is disposed together with the page.
        ToolTip tips=new ToolTip();tips.SetToolTip(cash,"F1 — Sepeti doğrudan nakit sat");tips.SetToolTip(card,"F2 — Sepeti doğrudan kart sat; POS çekimi yapmaz");page.Disposed+=(s,e)=>tips.Dispose();
        tips.SetToolTip(barcode,"F3 — Barkod alanı; F4 — Ürün arama; F11 — Son kaydedilen satışın bilgi fişini yazdır");
        // Clearing the map when the page is disposed means no delegate that points at a disposed
        // button can run.
        page.Disposed+=(s,e)=>cashierShortcuts.Clear();
    }
    /// <summary>
    /// Returns true only when a mapped action ran, which tells ProcessCmdKey that the key was
    /// consumed.
    /// </summary>
    private bool RunCashierShortcut(Keys key)
    {
        // Windows may deliver TabPage.Leave after SelectedIndex already points
        // at the next page, so the selected tab itself is checked.
        if(tabs==null||cashierShortcutPage==null||cashierShortcutPage.IsDisposed||tabs.SelectedTab!=cashierShortcutPage||networkBusy)return false;
        // Only act while this window is active and no other modal dialog is open.
        if(Form.ActiveForm!=this||Application.OpenForms.Cast<Form>().Any(f=>f!=this&&f.Modal))return false;
        // keyData includes modifier flags, so combinations such as Shift+F1 find no entry and pass
        // through unchanged.
        Action action;if(!cashierShortcuts.TryGetValue(key,out action))return false;
        action();return true;
    }
    protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
    {
        // Shortcut keys are checked before normal command-key handling. Keys that are not handled
        // go to the base implementation.
        if(RunCashierShortcut(keyData))return true;
        return base.ProcessCmdKey(ref msg,keyData);
    }
    // Kasa vardiyası ve sayım
    private void ShiftPage(){FlowLayoutPanel p=Page("Kasa vardiyası ve sayım");p.Controls.Add(L("",11));var g=Table(new[]{"Kimlik","Kasiyer","Kasa","Açılış","Beklenen","Sayılan","Fark","Durum"},330);foreach(var s in data.CashShifts)g.Rows.Add(s.Id,s.Name,data.FinanceCards.First(c=>c.Id==s.CardId).Name,s.Opening,s.Closed?s.Expected:data.ShiftExpected(s.Id),s.Closed?s.Counted:(decimal)0,s.Closed?s.Counted-s.Expected:(decimal)0,s.Closed?"Kapandı":"Açık");p.Controls.Add(g);
        // The opening cash is read through NumericInput.ExactDecimal, and the shift is named after
        // the remote user or "Yerel kullanıcı". After Save, the page is rebuilt, and the dialog is
        // disposed in finally.
        p.Controls.Add(Btn("Vardiya aç",()=>{Form d=Editor("Kasa vardiyası aç");try{FlowLayoutPanel f=Flow(d,true);var c=Select(f,"Kasa",FinanceOptions("Kasa"));var o=Number(f,"Kasadaki açılış nakdi",0,0,1000000000);f.Controls.Add(Btn("Vardiyayı aç",()=>{try{var okunanBaslangic=NumericInput.ExactDecimal(o.Value,"Kasadaki açılış nakdi");CashShift h=data.OpenShift(remote==null?"Yerel kullanıcı":remote.Name,Key(c),okunanBaslangic);Save(()=>h);d.Close();ShiftPage();}catch(Exception x){Alert(x.Message,MessageBoxIcon.Warning);}},true));d.ShowDialog(this);}finally{if(d!=null)d.Dispose();}},true));
        // Only a shift that is selected in the grid and still open can be closed. After
        // confirmation, the exact counted amount and the note go to data.CloseShift inside Save.
        p.Controls.Add(Btn("Sayım ve kapanış",()=>{var s=g.CurrentRow==null?null:data.CashShifts.FirstOrDefault(o=>o.Id==g.CurrentRow.Cells[0].Value.ToString()&&!o.Closed);if(s==null){Alert("Açık bir vardiya seçın.",MessageBoxIcon.Information);return;}Form d=Editor("Kasa sayımı ve vardiya kapanışı");try{FlowLayoutPanel f=Flow(d,true);var sayilan=Number(f,"Sayılan tutar (₺)",0,0,100000000);TextBox n=Field(f,"Açıklama","");f.Controls.Add(Btn("Kaydet ve kapat",()=>{try{if(!Confirm("Vardiya, sayılan "+Lira(sayilan.Value)+" ile kapatılsın mı? Sayılan tutar kasada görünür; vardiya işlemleri sonradan değiştirilemez."))return;var okunanSayilan=NumericInput.ExactDecimal(sayilan.Value,"Sayılan tutar");Save(()=>data.CloseShift(s.Id,okunanSayilan,n.Text));d.Close();ShiftPage();}catch(Exception x){Alert(x.Message,MessageBoxIcon.Warning);}},true));d.ShowDialog(this);}finally{if(d!=null)d.Dispose();}},false));
        p.Controls.Add(Btn("CSV dışa aktar",()=>ExportGrid(g,"kasa-vardiya"),false));
    }
    /// <summary>
    /// The workspace size is remembered only when compact mode is first entered. When the window is
    /// not Normal, RestoreBounds supplies its normal size.
    /// </summary>
    void EnterCompactLogin(){
        // The login surface is a fixed window, not a maximized empty page.
        if(!compactLogin){rememberedWorkspace=WindowState==FormWindowState.Normal?Size:RestoreBounds.Size;workspaceWasMaximized=WindowState==FormWindowState.Maximized;compactLogin=true;}
        if(WindowState!=FormWindowState.Normal)WindowState=FormWindowState.Normal;
        MinimumSize=new Size(500,560);MaximizeBox=false;
        // Keep the login dialog above the Windows taskbar.
        Rectangle a=Screen.FromControl(this).WorkingArea;
        const int width=560;
        // The height is at most 680 and leaves 30 pixels of the working area free, so a 700-pixel
        // area gives 670. The window is then centred.
        int height=Math.Min(680,a.Height-30);
        SetBounds(a.Left+(a.Width-width)/2,a.Top+(a.Height-height)/2,width,height,BoundsSpecified.All);
    }
    /// <summary>
    /// Does nothing unless compact mode is active. The size is at least 1100×700 and fits within
    /// the working area less 20 and 30 pixels, so a remembered 800×500 becomes 1100×700 on a large
    /// screen.
    /// </summary>
    void RestoreWorkspaceSize(){
        if(!compactLogin)return;compactLogin=false;MaximizeBox=true;MinimumSize=new Size(900,600);
        Rectangle area=Screen.FromControl(this).WorkingArea;
        int width=Math.Min(Math.Max(1100,rememberedWorkspace.Width),area.Width-20),height=Math.Min(Math.Max(700,rememberedWorkspace.Height),area.Height-30);
        SetBounds(area.Left+(area.Width-width)/2,area.Top+(area.Height-height)/2,width,height,BoundsSpecified.All);
        // Maximizing after SetBounds makes the centred size the one the window restores to.
        if(workspaceWasMaximized)WindowState=FormWindowState.Maximized;
    }
    /// <summary>
    /// The styling depends on the order of controls: the first two labels become the title banner
    /// and the subtitle.
    /// </summary>
    void StyleCompactLogin(FlowLayoutPanel f){f.Name="compactLoginPanel";
        f.BackColor=Color.FromArgb(248,248,247);f.Padding=new Padding(28,20,28,15);
        // Title and subtitle form the dialog's banner.
        Label[] labels=f.Controls.OfType<Label>().ToArray();if(labels.Length>=2){labels[0].Font=new Font("Segoe UI Semibold",18);labels[0].ForeColor=Color.White;labels[0].BackColor=ink;labels[0].AutoSize=false;labels[0].Height=64;labels[0].Padding=new Padding(64,15,0,0);
            InstallLoginBrand(labels[0]);
            labels[0].Margin=new Padding(0,0,0,15);labels[1].Text="İşletmenize güvenli giriş";labels[1].Font=new Font("Segoe UI Semibold",14);labels[1].Margin=new Padding(3,0,3,14);}
        // The remaining text boxes, caption labels and buttons get uniform fonts and margins.
        foreach(Control c in f.Controls){if(c is TextBox){c.Font=new Font("Segoe UI",11);c.Margin=new Padding(3,0,3,11);}
            else if(c is Label&&c!=labels.FirstOrDefault()&&c!=labels.Skip(1).FirstOrDefault()){c.Font=new Font("Segoe UI",10);c.ForeColor=Color.FromArgb(94,110,140);c.Margin=new Padding(3,3,3,5);}
            else if(c is Button){c.Height=38;c.MinimumSize=new Size(115,36);c.Margin=new Padding(3,4,3,4);c.Font=new Font("Segoe UI",10);}}
        // Keep the forgot-password action compact.
        Button forgot=f.Controls.OfType<Button>().FirstOrDefault(b=>b.Text.StartsWith("Parolamı unuttum"));
        if(forgot!=null){forgot.Height=36;forgot.Font=new Font("Segoe UI",9);}
        // Side-by-side support links keep them visibly separate from the
        // sign-in/cancel action row.
        Button connection=f.Controls.OfType<Button>().FirstOrDefault(b=>b.Text=="Bağlantı ayarları");
        Button guide=f.Controls.OfType<Button>().FirstOrDefault(b=>b.Text=="Adım adım rehber");
        // The link panel is added last, so the connection and guide buttons sit together below the
        // main action row.
        FlowLayoutPanel shortcuts=new FlowLayoutPanel{FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Height=46,Margin=new Padding(0,2,0,0),Name="loginQuickLinks"};
        if(connection!=null){f.Controls.Remove(connection);shortcuts.Controls.Add(connection);}
        if(guide!=null){f.Controls.Remove(guide);shortcuts.Controls.Add(guide);}
        f.Controls.Add(shortcuts);
        Action fit=()=>{foreach(Control c in f.Controls){if(c is TextBox){c.Width=540;}else if(c is FlowLayoutPanel&&c.Controls.Count>0)c.Width=540;}
            // The forgot button takes (540−3)/1 = 537 pixels. Other buttons share 540 among their
            // siblings less 3 each, so two buttons get (540−6)/2 = 267, with a minimum of 115.
            foreach(Button b in f.Controls.OfType<Button>())b.Width=Math.Max(115,(540-3*(b==forgot?1:b.Parent.Controls.Count))/Math.Max(1,b==forgot?1:b.Parent.Controls.Count));};
        f.SizeChanged+=(s,e)=>fit();fit();}
    string GridCsv(DataGridView grid)
    {
        // Only visible columns are exported, in the order shown on screen, not the order they were
        // declared.
        var cols=grid.Columns.Cast<DataGridViewColumn>().Where(x=>x.Visible).OrderBy(x=>x.DisplayIndex).ToList();
        var csv=new System.Text.StringBuilder();
        // Cells are separated by semicolons and formatted by CsvFormat.Cell. Row values are read
        // by column name.
        csv.AppendLine(string.Join(";",cols.Select(x=>CsvFormat.Cell(x.HeaderText))));
        // The grid's placeholder row for new entries is skipped.
        foreach(DataGridViewRow row in grid.Rows) if(!row.IsNewRow)
            csv.AppendLine(string.Join(";",cols.Select(x=>CsvFormat.Cell(row.Cells[x.Name].Value))));
        return csv.ToString();
    }
    void ExportGrid(DataGridView grid,string name)
    {
        // The suggested file name carries a timestamp. The file is written as UTF-8 with a byte
        // order mark, and any write error is shown instead of thrown.
        using(SaveFileDialog d=new SaveFileDialog{Filter="CSV tablo|*.csv",FileName=name+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv",OverwritePrompt=true})
        if(d.ShowDialog(this)==DialogResult.OK)
        {
            try{File.WriteAllText(d.FileName,GridCsv(grid),new System.Text.UTF8Encoding(true));MessageBox.Show("Görünen tablo CSV olarak dışa aktarıldı.");}
            catch(Exception x){MessageBox.Show("Dosya yazılamadı: "+x.Message);}
        }
    }

    /// <summary>
    /// Only one customer display exists at a time. If it is still open, it is just brought to the
    /// front.
    /// </summary>
    void OpenCustomerDisplay(){if(customerDisplay!=null&&!customerDisplay.IsDisposed){customerDisplay.Activate();return;}
        customerDisplay=new CustomerDisplayWindow();
        Screen primary=Screen.FromControl(this);
        // The first screen other than this form's is used and filled maximized. With a single
        // screen, the window opens centred on its parent.
        Screen displayScreen=Screen.AllScreens.FirstOrDefault(s=>!s.Equals(primary));
        if(displayScreen==null)customerDisplay.StartPosition=FormStartPosition.CenterParent;
        else{customerDisplay.Bounds=displayScreen.WorkingArea;customerDisplay.WindowState=FormWindowState.Maximized;}
        // Clearing the field on close lets the next call create a new window.
        customerDisplay.FormClosed+=(s,e)=>customerDisplay=null;customerDisplay.Show(this);RefreshCustomerDisplay();}
    void CloseCustomerDisplay(){if(customerDisplay!=null&&!customerDisplay.IsDisposed)customerDisplay.Close();}
    void RefreshCustomerDisplay(){
        // The customer screen is an informational mirror only. Its content
        // is built by CustomerBasketView.
        if(customerDisplay==null||customerDisplay.IsDisposed)return;
        // Each basket row becomes a CartLine with the product's current price and VAT. The name
        // callback looks the product up in the basket and appends its quantity unit when there is
        // one.
        customerDisplay.UpdateBasket(CustomerBasketView.Create(
            basket.Select(r=>new CartLine{Item=r.Product.Id,Qty=r.Qty,Price=r.Product.Price,
                VatRate=r.Product.VatRate,TaxIncluded=r.Product.TaxIncluded}),
            id=>{Product p=basket.First(r=>r.Product.Id==id).Product;
                string unit=ProductQuantityUnit(p);return p.Name+(string.IsNullOrWhiteSpace(unit)?"":" · "+unit);},
            retainedDiscount));
    }

    /// <summary>
    /// Only a remote session with the Yönetici role may continue. Portal information is fetched
    /// before the dialog is built, and any exception goes to ShowOperationProblem.
    /// </summary>
    void CustomerPortalDialog(string service){try{if(remote==null||remote.Role!="Yönetici"){MessageBox.Show("Müşteri paylaşımı yönetici gerektirir.");return;}PortalResult portal=remote.Require(new ApiRequest{Op="portal-info"}).Portal;using(Form d=Editor("Müşteri servis takip bağlantısı")){FlowLayoutPanel f=Flow(d,true);f.Controls.Add(L("Seçilen servis: "+service,15));f.Controls.Add(L("",11));f.Controls.Add(L(portal.Configured?"Bağımsız portal: "+portal.Url:"Henüz bağımsız portal sunucusu yapılandırılmadı. Bu sürüm otomatik internet hizmeti açmaz.",10));f.Controls.Add(Btn("Portal sunucusu ayarı",()=>ConfigureCustomerPortal(),false));
            TextBox note=Field(f,"Müşteriye açık açıklama (isteğe bağlı; iç notları kopyalamayın)","");note.MaxLength=500;note.Multiline=true;note.Height=70;
            // Validity is limited to 1–720 hours, which is 30 days. The default of 168 is seven
            // days.
            NumericUpDown hours=Number(f,"Yeni bağlantı geçerliliği (saat; en çok 30 gün)",168,1,720);hours.DecimalPlaces=0;
            TextBox pass=Field(f,"Kendi yönetici parolanız","");pass.UseSystemPasswordChar=true;
            TextBox mfa=Field(f,"Varsa güncel MFA / kurtarma kodu","");mfa.UseSystemPasswordChar=true;
            Label status=L("",10);f.Controls.Add(status);
            TextBox outUrl=Field(f,"Oluşturulan bağlantı","");outUrl.ReadOnly=true;TextBox outPin=Field(f,"Müşteri kodu (yalnız oluşturulurken gösterilir)","");outPin.ReadOnly=true;bool working=false;string lastError="";
            FlowLayoutPanel buttons=new FlowLayoutPanel{Width=640,Height=100};f.Controls.Add(buttons);
            Action<string> run=null;
            run=op=>{if(working)return;if(pass.Text.Length<8){Alert("Kendi parolanızı girerek yetkiyi doğrulayın.",MessageBoxIcon.Warning);return;}working=true;buttons.Enabled=hours.Enabled=pass.Enabled=mfa.Enabled=note.Enabled=false;status.Text=op=="portal-create"?"Paylaşım bağlantısı oluşturuluyor…":op=="portal-revoke"?"Örnekteki bağlantılar iptal ediliyor…":"Takip durumu yazılıyor…";
                BusinessClient caller=remote;if(caller==null){working=false;buttons.Enabled=hours.Enabled=pass.Enabled=mfa.Enabled=note.Enabled=true;status.Text="";return;}
                pass.Clear();mfa.Clear();if(op!="tracking-unlink"){working=false;buttons.Enabled=hours.Enabled=pass.Enabled=mfa.Enabled=note.Enabled=true;status.Text="";
                    if(op=="portal-revoke")PublishCustomerPortal(outUrl.Text.Trim(),"");}
            };
            // The create, update and revoke buttons call the matching PortalShareSession methods.
            // The session holds this dialog's input and output controls.
            var session=new PortalShareSession{owner=this,service=service,dialog=d,note=note,hours=hours,password=pass,mfa=mfa,status=status,link=outUrl,pin=outPin};session.run=session.Run;
            Action createAction=session.Create,statusAction=session.Update,revokeAction=session.Revoke;
            buttons.Controls.Add(Btn("Yeni bağlantı oluştur",createAction,true));
            buttons.Controls.Add(Btn("Güncel durumu paylaş",statusAction,false));
            buttons.Controls.Add(Btn("Takip bağlantısını iptal et",revokeAction,false));
            Button help=Btn("Takip işlemi için yardım",()=>Alert("1) Müşteri istediğinde yeni bir takip bağlantısı oluşturun. Hizmet/işlem durumu metni otomatik hazırlanır.\n2) Önizlemeyi kontrol edin; yalnız görünen hizmet, durum, baslangıc ve onceki değer QR koda gider.\n3) Fiyat, barkod, görsel, müşteri kimliği, fiş/tahsilat, personel notu, profil, log ve ayar paylaşılmaz.\n4) Bağlantıyı ya da ayrı verilen müşteri kodunu durum güncellemesi için mevcut fişin Müşteri alanına bağlayın; müşteri bu şahsi kodu yönetici giriş ekranına yazar.\n5) İnternet isterseniz yönetici parolası ve altyapı tokenını kasanızdaki sifreli Kimlik Kasası kaydına bağlayın; yetki tarihi ve denetim kaydı düz metin JSON dosyalarında durmaz.\n6) Vazgeçmek için ayrı işlem paneldedir; eski bağlantı yeni bağlantı üretince hemen geçersiz olur.","Müşteri takibi",MessageBoxIcon.Information),false);
            buttons.Controls.Add(help);
            // Both copy buttons copy only non-empty text and show a hint otherwise.
            buttons.Controls.Add(Btn("Bağlantıyı kopyala",()=>{if(outUrl.Text.Trim().Length>0)Clipboard.SetText(outUrl.Text.Trim());else Alert("Önce yeni takip bağlantısı oluşturun.",MessageBoxIcon.Information);},false));
            buttons.Controls.Add(Btn("Müşteri kodunu kopyala",()=>{if(outPin.Text.Trim().Length>0)Clipboard.SetText(outPin.Text.Trim());else Alert("Kodu yalnız oluşturma işlemi sırasında gösterilir; bağlantıyı yeniden üretileme istemediğinizi unutmayın.",MessageBoxIcon.Information);},false));
            // The button panel was added last. This moves it to the index one below outUrl's,
            // placing it before the output fields instead of at the end.
            f.Controls.SetChildIndex(buttons,f.Controls.GetChildIndex(outUrl)-1);
            d.ShowDialog(this);
            }}catch(Exception x){ShowOperationProblem(x.Message,"Müşteri takibi",false);}}
}
