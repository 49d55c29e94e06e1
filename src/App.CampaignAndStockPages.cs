/*
 * Admin pages for campaigns, price history, reorder lists and moving-average cost, plus the daily
 * trade list, navigation chrome, two-factor setup and multi-level material plans. The bulk
 * campaign page lets the user tick products, preview a draft and then save. Any change to the
 * ticks, dates or discount disables saving until a new preview runs. InstallNavigation replaces
 * the module tree's place in the layout with a panel holding a hidden icon rail and the
 * owner-drawn tree, and moves the menu toggle into the toolbar. ToggleNavigation and
 * ApplyNavigationState then show or hide the panel by setting the first column's width. The
 * material plan pages check role access, compute locally or fetch from the server, and draw two
 * tables from the same rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class App : Form {
    void BulkCampaignPage() {
        RequireMarketAdmin();
        var p = Page("Toplu kampanya");
        p.Controls.Add(L("", 11));
        var settings = new FlowLayoutPanel { Name = "bulkCampaignSettings", Width = 1100, Height = 100, AutoSize = true };
        // The discount may range from 0.01 to 99.99 %, in steps of 0.5.
        var discount = Number(settings, "İndirim oranı (%)", 10m, .01m, 99.99m);
        discount.DecimalPlaces = 2; discount.Increment = .5m;
        var from = new TurkishDateTimePicker { Name = "bulkCampaignFrom", Value = DateTime.Today };
        var through = new TurkishDateTimePicker { Name = "bulkCampaignThrough", Value = DateTime.Today.AddDays(6) };
        settings.Controls.Add(L("Başlangıç", 10)); settings.Controls.Add(from);
        settings.Controls.Add(L("Bitiş", 10)); settings.Controls.Add(through);
        p.Controls.Add(settings);
        var search = Field(p, "Ürün / barkod ara", "");
        var grid = Table(new[] { "Seç", "Ürün", "Barkod", "Normal fiyat", "Mevcut kampanya", "Yeni kampanya fiyatı" }, 430);
        grid.Name = "bulkCampaignGrid";
        grid.Columns.RemoveAt(0);
        // The first text column is swapped for a checkbox column named "Selected". The filter and
        // preview code depend on that name.
        grid.Columns.Insert(0, new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "Seç", Width = 55, FillWeight = 38 });
        grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.MultiSelect = false;
        grid.ReadOnly = false;
        for (int i = 1; i < grid.Columns.Count; i++) grid.Columns[i].ReadOnly = true;
        foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        grid.Columns[1].FillWeight = 150; grid.Columns[2].FillWeight = 115;
        grid.Columns[3].FillWeight = 85; grid.Columns[4].FillWeight = 165; grid.Columns[5].FillWeight = 130;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.Columns[4].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        foreach (var i in data.Items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) {
            string campaign = i.Campaign == null ? "Yok" : BusinessData.BusinessDay(i.Campaign.From).ToString("dd.MM.yyyy") + "–" + BusinessData.BusinessDay(i.Campaign.Through).ToString("dd.MM.yyyy") + " / " + i.Campaign.Price.ToString("N2");
            // Each row's Tag holds the item id, which preview and selection read back.
            int n = grid.Rows.Add(false, i.Name, i.Barcode, i.Price.ToString("N2"), campaign, ""); grid.Rows[n].Tag = i.Id;
        }
        p.Controls.Add(grid);
        var status = L("", 11); p.Controls.Add(status);
        // plan only records that a preview found campaigns. Saving recomputes from the current
        // discount and dates.
        MultiCampaignDraft plan = null;
        // changing is true while code sets checkboxes, so the cell handler does not react to those
        // changes.
        Button apply = null; bool changing = false;
        Action invalidate = delegate { if (apply != null) apply.Enabled = false; };
        // The filter hides rows without unticking them, so hidden rows stay selected.
        Action filter = delegate { if (!grid.Columns.Contains("Selected")) return; string q = ValueText.Of(search.Text).Trim().ToLowerInvariant(); foreach (DataGridViewRow row in grid.Rows) { string text = (ValueText.Of(row.Cells["Ürün"].Value) + " " + ValueText.Of(row.Cells["Barkod"].Value)).ToLowerInvariant(); row.Visible = q.Length == 0 || text.Contains(q); } };
        search.TextChanged += delegate { filter(); };
        // Committing at once makes CellValueChanged fire when the box is clicked, not when the
        // cell is left.
        grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex < 0 || !grid.Columns.Contains("Selected")) return; if (!changing && e.ColumnIndex == 0) invalidate(); var row = grid.Rows[e.RowIndex]; if (!changing && e.ColumnIndex == grid.Columns["Ürün"].Index && (bool)(ValueText.Of(row.Cells["Selected"].Value) == "True")) { changing = true; try { foreach (DataGridViewRow r in grid.Rows) if (r != row) r.Cells["Selected"].Value = false; } finally { changing = false; } } };
        from.ValueChanged += delegate { invalidate(); }; through.ValueChanged += delegate { invalidate(); }; discount.ValueChanged += delegate { invalidate(); };
        var actions = new FlowLayoutPanel { Name = "bulkCampaignActions", Width = 1120, Height = 48, WrapContents = true };
        actions.Controls.Add(Btn("Görünenleri seç", delegate { changing = true; try { foreach (DataGridViewRow row in grid.Rows) row.Cells["Selected"].Value = row.Visible; } finally { changing = false; } invalidate(); }));
        actions.Controls.Add(Btn("Seçimleri kaldır", delegate { changing = true; try { foreach (DataGridViewRow row in grid.Rows) row.Cells["Selected"].Value = false; } finally { changing = false; } invalidate(); }));
        Action<bool> preview = delegate(bool showEmpty) {
            status.Text = ""; status.Visible = false;
            try {
                // Any recorded export blocks planning.
                if (data.Exports.Count > 0) throw new InvalidOperationException("Kapanmış aylara kampanya planlanamaz.");
                var ids = new List<string>();
                foreach (DataGridViewRow row in grid.Rows) if (bool.TryParse(ValueText.Of(row.Cells["Selected"].Value), out bool c) && c) ids.Add(ValueText.Of(row.Tag));
                MultiCampaignDraft draft;
                if (ids.Count == 0) {
                    // A preview triggered automatically with nothing ticked does nothing. The
                    // button shows an empty draft instead.
                    if (!showEmpty) return;
                    draft = new MultiCampaignDraft(new List<ItemCampaign>(), 0, 0, data.ItemFingerprint());
                } else {
                    // The price ratio is (100 − discount) / 100, rounded to 4 places. For example,
                    // 12.5 % gives 0.875.
                    decimal ratio = decimal.Round(Math.Max(0, 100 - discount.Value) / 100m, 4, MidpointRounding.AwayFromZero);
                    draft = data.BulkCampaignDraft(ids, ratio, from.Value, through.Value);
                }
                foreach (DataGridViewRow row in grid.Rows) {
                    string id = ValueText.Of(row.Tag); var existing = data.Items.First(i => i.Id == id); decimal target;
                    var c = draft.Campaign(id); target = c == null ? 0 : c.Price;
                    row.Cells["Yeni kampanya fiyatı"].Value = target == 0 ? "" : target.ToString("N2");
                    // A campaign price above the normal price is shown in red.
                    row.DefaultCellStyle.ForeColor = target == 0 ? Color.Black : (target > existing.Price ? Color.Firebrick : Color.Black);
                }
                if (draft.Campaigns.Count > 0) {
                    status.Visible = true; status.Text = "Selected campaigns: " + draft.Campaigns.Count + " · Praise: " + draft.Praised + " · Cap: " + draft.Capped + " · Combined cancellation: " + draft.CombinedCancellations + (draft.Capped > 0 ? " · Target campaign price cannot exceed normal price." : "");
                    plan = draft;
                    apply.Enabled = true;
                } else invalidate();
                // The page state is stored in the tab's Tag.
                if (tabs != null) tabs.SelectedTab.Tag = new BulkCampaignPageState { Search = ValueText.Of(search.Text), Grid = grid, Settings = settings, Status = status };
            } catch (Exception ex) { status.Visible = true; status.Text = ex.Message; invalidate(); }
        };
        var preview_button = Btn("Kampanyaları önizle", delegate { preview(true); }); preview_button.Name = "bulkCampaignPreview";
        actions.Controls.Add(preview_button);
        // The save runs through Commit and returns quietly if it is refused. After success the
        // grid is rebuilt as a summary of items whose campaign matches the chosen dates, and
        // saving is disabled again.
        apply = Btn("Onayla ve kampanyaları kaydet", delegate { if (plan == null) return; try { BusinessData.BulkCampaignResult r = null; if (!Commit(() => r = data.BulkItemCampaigns(discount.Value, from.Value, through.Value))) return; grid.CurrentCell = null; grid.Rows.Clear(); grid.DataSource = null; grid.Columns.Clear(); grid.Columns.Add("M","Ürünler içine işlenmiş göreli fiyat"); grid.Columns.Add("D","Toplu kampanya özeti"); grid.Columns.Add("P","Ürün / Barkod"); grid.Columns.Add("A", "Normal fiyat"); grid.Columns.Add("Co", "Mevcut kampanya");grid.Columns.Add("Cb", "Yeni kampanya fiyatı"); foreach (string s in new[] { "Zamlılar üst sınıra çekildi", "Kurallara takılan ürünler", "Birleşmeyen ortak satışlar" }) { foreach (var item in data.Items.Where(x => x.Campaign != null && x.Campaign.From == from.Value && x.Campaign.Through == through.Value)) grid.Rows.Add("İndirim yüzdesi %" + discount.Value.ToString("N2"), s, item.Name + " · " + item.Barcode, item.Price.ToString("N2"), r.ItemChanges.ContainsKey(item.Id) ? r.ItemChanges[item.Id].OldPrice.ToString("N2") : "Yok", r.ItemChanges.ContainsKey(item.Id) ? r.ItemChanges[item.Id].NewPrice.ToString("N2") : "Yok"); } grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells); compactationGrid(); status.Visible = true; status.Text = "Saved campaigns to " + r.ItemChanges.Count + " products." + (r.Praised > 0 ? " Increased due to padded indirim (+%" + r.Praised.ToString() + "): " + r.Praised.ToString() + "." : "") + (r.Capped > 0 ? " Integrated deviation: " + r.ItemChanges.Count.ToString() + " products." : "") + (r.CombinedCancellations > 0 ? " Combined union: " + r.CombinedCancellations.ToString() + "." : ""); apply.Enabled = false; } catch (Exception ex) { status.Visible = true; status.Text = ex.Message; } }, true);
        apply.Name = "bulkCampaignApply"; apply.Enabled = false; actions.Controls.Add(apply); p.Controls.Add(actions);
        // The actions panel and then the status label take the grid's index, so the order becomes
        // actions, status, grid.
        p.Controls.SetChildIndex(actions, p.Controls.GetChildIndex(grid)); p.Controls.SetChildIndex(status, p.Controls.GetChildIndex(grid)); p.Controls.Add(L("", 10));
    }

    /// <summary>
    /// Only "sales" audits with an item id are shown. The search matches product or user without
    /// regard to case. The CSV ignores the search and lists newest first with ISO-style times.
    /// </summary>
    void PriceHistoryPage() { RequireMarketAdmin(); var p=Page("Fiyat değişiklik geçmişi"); p.Controls.Add(L("",11)); var search=Field(p,"Ürün / kullanıcı ara",""); var g=Table(new[]{"Zaman","Ürün","Kullanıcı","Önce","Sonra"},440); g.Name="priceHistoryGrid"; g.DefaultCellStyle.WrapMode=DataGridViewTriState.True; g.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells; p.Controls.Add(g);
      Action fill=delegate{ g.Rows.Clear(); string q=search.Text.Trim(); foreach(var r in data.Audits.Where(a=>a.Op=="sales" && a.ItemId.Length>0).Where(a=>q.Length==0 || a.ItemName.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0 || a.User.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0)) g.Rows.Add(r.Date.ToString("dd.MM.yyyy HH:mm:ss"),r.ItemName,r.User,r.Old,r.New);}; search.TextChanged+=delegate{fill();}; fill(); p.Controls.Add(Btn("CSV dışa aktar", delegate{ export("fiyat-gecmisi-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".csv", data.Audits.Where(a=>a.Op=="sales" && a.ItemId.Length>0).OrderByDescending(a=>a.Date).Select(a=>new[]{a.Date.ToString("yyyy-MM-dd HH:mm:ss"),a.ItemName,a.User,a.Old,a.New}), "Zaman","Ürün","Kullanıcı","Önce","Sonra"); },false)); }

    /// <summary>
    /// The list is refilled whenever the warehouse changes. The CSV file name needs exactly one
    /// warehouse with the selected id. The item card button opens the card for the selected code
    /// and then refreshes.
    /// </summary>
    void ReorderPage() { RequireMarketAdmin(); var p=Page("Kritik stok alış listesi"); p.Controls.Add(L("",11)); var warehouse=Select(p,"Depo",data.Warehouses.Select(x=>x.Id).ToArray()); var g=Table(new[]{"Kod","Ürün","Birim","Mevcut","Minimum","Önerilen alış"},390); g.Name="reorderSuggestions"; p.Controls.Add(g);
      Action fill=delegate{ g.Rows.Clear(); foreach(var r in data.ReorderSuggestions(ValueText.Of(warehouse))) g.Rows.Add(r.Item,r.Name,r.Unit,r.Stock.ToString("0.###"),r.Minimum.ToString("0.###"),r.Suggested.ToString("0.###")); }; warehouse.SelectedIndexChanged+=delegate{fill();}; fill(); p.Controls.Add(Btn("Alış listesini CSV kaydet", delegate{ export("alis-listesi-"+(data.Warehouses.Single(x=>x.Id==ValueText.Of(warehouse)).Name)+"-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".csv", g.Rows.Cast<DataGridViewRow>().Select(r=>new[]{ValueText.Of(r.Cells[0]),ValueText.Of(r.Cells[1]),ValueText.Of(r.Cells[2]),ValueText.Of(r.Cells[3]),ValueText.Of(r.Cells[4]),ValueText.Of(r.Cells[5])}), "Kod","Ürün","Birim","Mevcut","Minimum","Önerilen alış"); })); p.Controls.Add(Btn("Seçili ürün kartı", delegate{ if(g.CurrentRow!=null){ foreach(var i in data.Items.Where(x=>x.Id==ValueText.Of(g.CurrentRow.Cells[0]))) ItemEditor(i,false); fill(); } })); }

    void CampaignEditor(string id) {
        // The id must match exactly one item.
        RequireMarketAdmin(); var i=data.Items.Single(x=>x.Id==id);
        using (var d = Editor("Tarihli ürün kampanyası")) {
            // Height is capped at 720 or the screen's working height, whichever is smaller.
            d.Height = Math.Min(720, Screen.FromControl(this).WorkingArea.Height);
            var f=Flow(d, true); f.Controls.Add(L(i.Name,17)); f.Controls.Add(L("Normal fiyat: "+i.Price.ToString("N2")+" ₺ · "+(i.TaxIncluded?"KDV dahil":"KDV hariç")+". Tarihler dahil, gün bazında uygulanır. Sepet indirimiyle birleşmez.",11));
            var enabled=new CheckBox{Text="Kampanya etkin / planlı",Checked=i.Campaign!=null,AutoSize=true}; f.Controls.Add(enabled);
            // Without a campaign, the dates default to today through seven days later and the
            // price to the normal price.
            var from=new TurkishDateTimePicker{Value=i.Campaign==null?DateTime.Today:BusinessData.BusinessDay(i.Campaign.From)};var to=new TurkishDateTimePicker{Value=i.Campaign==null?DateTime.Today.AddDays(7):BusinessData.BusinessDay(i.Campaign.Through)};f.Controls.Add(L("Başlangıç", 10));f.Controls.Add(from);f.Controls.Add(L("Bitiş", 10));f.Controls.Add(to);
            var price=Number(f,"Kampanyalı birim fiyatı",i.Campaign==null?i.Price:i.Campaign.Price,.01m,100000000m);
            // An unticked box sends a null price. The dialog closes only when Commit reports
            // success.
            f.Controls.Add(Btn("Kampanyayı kaydet",delegate{try{if(Commit(()=>data.SetItemCampaign(id,from.Value,to.Value,enabled.Checked?price.Value:(decimal?)null))) d.Close();}catch(Exception ex){Message(ex.Message);}},true));
            foreach(var l in f.Controls.OfType<Label>()) l.MaximumSize=new Size(620,0);
            d.ShowDialog(this);
        }
    }

    void DailyTradeDetails(DateTime day) {
        // Roles not allowed by DailyOverview get no page and no message.
        if (!DailyOverview.Allowed(CurrentTradeRole)) return;
        var p = Page("Günün satış / iadeleri");
        var g = Table(new[] { "Kayıt", "Zaman", "Tür", "Ürün", "Miktar", "Matrah", "KDV", "Tutar", "Durum" }, 430);
        g.Name = "dailyTradeDetails";
        // Takes sales-location entries with a positive Wave on the same calendar date, newest
        // first. Cancelled ones stay in the list, marked "İptal".
        foreach (var entry in data.Entries.Where(e => e.Wave > 0 && e.Loc == "Sales" && e.Date.Date == day.Date).OrderByDescending(e => e.Date)) {
            var e = entry;
            g.Rows.Add(e.Id, e.Date.ToString("HH:mm:ss"), e.Type, data.Items.Single(i => i.Id == e.Item).Name,
                       e.Qty.ToString("0.###"), e.NetAmount.ToString("N2"), e.VatAmount.ToString("N2"), e.Amount.ToString("N2"), e.Cancelled ? "İptal" : "Kayıtlı");
        }
        p.Controls.Add(L(day.ToString("dd.MM.yyyy") + " · Satırdan bağlı belge, ödeme ve iade geçmişine ulaşın. İade tutarları pozitif gösterilir; satışlarla doğrudan toplanmaz.", 11));
        p.Controls.Add(g);
        // The history opens only when ExportDetail returns true for the selected record.
        Action open = delegate { if (g.CurrentRow != null && data.ExportDetail(ValueText.Of(g.CurrentRow.Cells["Kayıt"]))) OpenDocumentHistory(ValueText.Of(g.CurrentRow.Cells["Kayıt"])); };
        g.CellDoubleClick += delegate(object dSender, DataGridViewCellEventArgs dEvent) { if (dEvent.RowIndex >= 0) open(); };
        p.Controls.Add(Btn("Seçili işlemin belge geçmişi", open, true));
        p.Controls.Add(Btn("CSV dışa aktar", delegate {
            export("gunun-satislari-" + day.ToString("yyyy-MM-dd") + ".csv",
                g.Rows.Cast<DataGridViewRow>().Select(r => new[] { ValueText.Of(r.Cells["Kayıt"]), ValueText.Of(r.Cells["Zaman"]), ValueText.Of(r.Cells["Tür"]), ValueText.Of(r.Cells["Ürün"]), ValueText.Of(r.Cells["Miktar"]), ValueText.Of(r.Cells["Matrah"]), ValueText.Of(r.Cells["KDV"]), ValueText.Of(r.Cells["Tutar"]), ValueText.Of(r.Cells["Durum"]) }),
                "Kayıt", "Zaman", "Tür", "Ürün", "Miktar", "Matrah", "KDV", "Tutar", "Durum");
        }, false));
    }

    void InstallNavigation(TableLayoutPanel layout, TreeView oldTree) {
        // Stores the layout and tree for ApplyNavigationState, then takes the tree out so it can
        // move inside navPanel.
        frame = layout; moduleTree = oldTree; layout.Controls.Remove(oldTree);
        navPanel = new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(245,246,246),Margin=Padding.Empty};
        layout.Controls.Add(navPanel,0,2);
        rail=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(6,12,4,0),BackColor=Color.FromArgb(33,43,65)};
        var tips=new ToolTip(); var icons=new[]{"⌂","▦","♙","▤","₺","⚒","⚙"};
        string[] names={"Çalışma masası","Barkodlu satış","Cari hesaplar","Stok ve ürünler","Kasa hareketleri","Teknik servis","Cihaz ayarları"};
        for(int i=0;i<names.Length;i++){string name=names[i];var b=new MotionButton{Text=icons[i],Width=43,Height=43,AutoSize=false,Margin=new Padding(0,2,0,6),Font=new Font("Segoe UI Symbol",16)};
          // Each rail button selects its node, switches to the first tab, opens the page and
          // reapplies the navigation state.
          b.Click+=delegate{ SelectNode(name); tabs.SelectedIndex=0; OpenSelectedPage(); ApplyNavigationState(); };tips.SetToolTip(b,name);rail.Controls.Add(b);}
        navPanel.Controls.Add(rail);rail.Visible=false;
        oldTree.Dock=DockStyle.Fill;navPanel.Controls.Add(oldTree);
        // The control at column 0, row 1 is removed and disposed, and an empty label takes its
        // cell. The new toggle lives in the toolbar.
        var toggleIdx=layout.GetControlFromPosition(0,1); layout.Controls.Remove(toggleIdx); toggleIdx.Dispose();
        toggle=new Button{Text="☰   Modüller    ‹",Dock=DockStyle.Fill,Margin=new Padding(7,6,7,6),Font=new Font("Segoe UI Semibold",10)}; toggle.Click+=delegate{ToggleNavigation();};
        layout.Controls.Add(new Label{Text="",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=ink},0,1);
        toggle.Dock=DockStyle.None;toggle.Size=new Size(115,34);toggle.Text="☰ Menü"; tools.Items.Insert(0,new ToolStripControlHost(toggle){AutoSize=false,Width=115,Height=34,Margin=Padding.Empty});
        // Every navigation tick just reapplies the state. The Disposed handler releases the
        // tooltip, timer, toggle and rail.
        navAnimation=new Timer{Interval=15}; navAnimation.Tick+=delegate{AnimateNavigation();}; Disposed+=delegate{ tips.Dispose(); if(navAnimation!=null) navAnimation.Dispose(); if(toggle!=null) toggle.Dispose(); if(rail!=null) rail.Dispose();};
        oldTree.ItemHeight=30;oldTree.BackColor=Color.White;oldTree.CollapseAll();
        // Only the first two top-level nodes start expanded.
        if(oldTree.Nodes.Count>1){oldTree.Nodes[0].Expand();oldTree.Nodes[1].Expand();}
        oldTree.DrawMode=TreeViewDrawMode.OwnerDrawText;
        oldTree.DrawNode+=(object sender,DrawTreeNodeEventArgs e)=>{
            // moduleLevel marks second-level nodes, drawn bold and one point larger.
            bool selected=(e.State&TreeNodeStates.Selected)!=0; bool moduleLevel=e.Node.Parent!=null && e.Node.Parent.Parent==null;
            Rectangle rect=new Rectangle(e.Bounds.Left,e.Bounds.Top,oldTree.ClientSize.Width-e.Bounds.Left,e.Bounds.Height);
            using(SolidBrush back=new SolidBrush(selected?Color.FromArgb(240,239,255):Color.White)) e.Graphics.FillRectangle(back,rect);
            if(selected) using(SolidBrush accent=new SolidBrush(Color.FromArgb(91,45,242))) e.Graphics.FillRectangle(accent,rect.Left,rect.Top,4,rect.Height);
            using(SolidBrush brush=new SolidBrush(selected?Color.FromArgb(29,21,53):ink)) {
                Font font=new Font(oldTree.Font.FontFamily,oldTree.Font.Size+(moduleLevel?1f:0f),moduleLevel?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Point);
                // Indents are 20 for top-level nodes, 10 for module nodes and 32 for deeper ones.
                // The +/− sign is drawn at 18 for nodes with children.
                int indent=e.Node.Parent==null || e.Node.Parent.Parent==null?(moduleLevel?10:20):32;
                e.Graphics.DrawString(e.Node.Text,font,brush,rect.Left+indent,rect.Top+7);
                if (e.Node.GetNodeCount(false)>0) e.Graphics.DrawString(e.Node.IsExpanded?"−":"+",font,brush,rect.Left+18,rect.Top+7);
                if(font!=oldTree.Font) font.Dispose();
            }
        };
    }

    void ToggleNavigation() {
        // In compact mode the user's choice is remembered so it can be restored afterwards.
        navOpen=!navOpen; if(compactNavigationMode) navigationBeforeCompact=navOpen; ApplyNavigationState();
    }

    void ApplyNavigationState() {
        // Returns without effect while the frame or panel is disposed or being disposed.
        if (frame==null || frame.IsDisposed || frame.Disposing || navPanel==null || navPanel.IsDisposed || navPanel.Disposing) return;
        // Stopping the timer means a started navigation timer applies the state once and then
        // stops.
        navAnimation?.Stop();
        // The menu column is 224 wide when open and 0 when closed.
        float target=navOpen?224:0;
        bool layoutChanged=frame.ColumnStyles[0].Width!=target || navPanel.Visible!=navOpen;
        frame.SuspendLayout();
        navPanel.SuspendLayout();
        try {
            if(frame.ColumnStyles[0].Width!=target)frame.ColumnStyles[0].Width=target;
            rail.Visible=false;
            // When the visual navigation exists, the tree stays hidden and the visual panel is
            // shown in its place.
            moduleTree.Visible=navOpen && visualNavigation==null;
            if(visualNavigation!=null){visualNavigation.Visible=navOpen; if(navOpen)visualNavigation.BringToFront();}
            navPanel.Visible=navOpen;
            toggle.Text="☰ Menü";
            toggle.AccessibleName=navOpen?"Menüyü gizle":"Menüyü aç";
        } finally {
            navPanel.ResumeLayout(false);
            // A full layout pass and repaint happen only when the width or visibility actually
            // changed.
            frame.ResumeLayout(layoutChanged);
        }
        if(layoutChanged) frame.Invalidate();
    }

    void AnimateNavigation() { ApplyNavigationState(); }

    void AverageInventoryPage() {
        RequireMarketAdmin();
        var p=Page("Hareketli ortalama maliyet analizi"); p.Controls.Add(L("",11));
        var date=new TurkishDateTimePicker{Value=DateTime.Today,MaxDate=DateTime.Today};
        // The checkbox values opening stock at the item card's current net purchase cost.
        var assume=new CheckBox { Text="Açılış stoklarında ürün kartındaki bugünkü net alış maliyetini varsay (tarihsel değer değildir)",AutoSize=true };
        p.Controls.Add(date); p.Controls.Add(assume);
        var g=Table(new[]{"Kod","Ürün","Birim","Miktar","Ortalama net maliyet","Stok maliyet değeri","Açıklama"},400); g.Name="movingAverageGrid"; p.Controls.Add(g);
        // Each refill totals the row values and adds a warning row when some items are incomplete,
        // then a total row. These rows also go into the CSV.
        Action fill=delegate{ g.Rows.Clear(); decimal value=0; var analysis=data.AverageCostAnalysis(date.Value.Date,assume.Checked); foreach(var r in analysis.Rows){ g.Rows.Add(r.ItemId,r.ItemName,r.Unit,r.OnHand.ToString("0.###"),r.Cost.ToString("N4"),r.Value.ToString("N2"),r.Note); value+=r.Value; } if(analysis.IncompleteItems>0) g.Rows.Add("","Stoku olmayan / satışla negatife düşen ürünler vardır.","","","","",""); g.Rows.Add("","Toplam stok maliyet değeri","","","",value.ToString("N2")+" ₺",""); };
        date.ValueChanged+=delegate{fill();}; assume.CheckedChanged+=delegate{fill();}; fill(); p.Controls.Add(Btn("Analizi CSV aktar", delegate{
            export("stok-maliyet-analizi-"+date.Value.ToString("yyyy-MM-dd")+".csv", g.Rows.Cast<DataGridViewRow>().Select(r=>new[]{ValueText.Of(r.Cells[0]),ValueText.Of(r.Cells[1]),ValueText.Of(r.Cells[2]),ValueText.Of(r.Cells[3]),ValueText.Of(r.Cells[4]),ValueText.Of(r.Cells[5]),ValueText.Of(r.Cells[6])}), "Kod","Ürün","Birim","Miktar","Ortalama net maliyet","Stok maliyet değeri","Açıklama");
        },false));
    }

    void MultiFactorPage() {
        try {
            // Everything goes through the server. Any failure outside the buttons is shown by
            // ShowOperationProblem.
            var info=remote.Require(new ApiRequest{Op="mfa-info"});
            var p=Page("İki aşamalı doğrulama"); p.Controls.Add(L(info.MfaEnabled?"Doğrulama açık":"Doğrulama kapalı",18));
            var password=Field(p,"Mevcut parolanız","");password.UseSystemPasswordChar=true;
            if(!info.MfaEnabled) p.Controls.Add(Btn("Kurulumu başlat",delegate{
                // mfa-start checks the current password and returns the secret and the recovery
                // codes shown below.
                try{var start=remote.Require(new ApiRequest{Op="mfa-start",Password=password.Text});
                    var dlg=new Form{Text="Doğrulama kurulumu",ClientSize=new Size(600,330),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false};
                    var f=Flow(dlg,true); f.Controls.Add(L("Uygulamadaki tüm hesaplarınızı kapsayan farklı bir anahtar oluşturun ve şu bilgiyi ekleyin.",12));
                    var setup=new TextBox{Text=start.MfaSecret,ReadOnly=true,Multiline=true,Height=54,Font=new Font("Consolas",14)}; f.Controls.Add(setup);
                    setup.Width=540; // all 32 characters of the key on one line
                    var copyButton=new Button{Text="Anahtarı panoya kopyala",AutoSize=true,Padding=new Padding(10,6,10,6)}; copyButton.Click+=delegate{Clipboard.SetText(start.MfaSecret);Message("Anahtar panoya kopyalandı.");}; f.Controls.Add(copyButton);
                    var codes=new TextBox{Text=string.Join(Environment.NewLine,start.MfaRecoveryCodes),ReadOnly=true,Multiline=true,Height=88,Font=new Font("Consolas",10)}; f.Controls.Add(codes);
                    var code=Field(f,"Uygulamanın ürettiği 6 haneli kod","");
                    // Enabling sends the password, the code and the same secret. Success closes
                    // the dialog and rebuilds the page, so it shows the new state.
                    f.Controls.Add(Btn("Doğrula ve etkinleştir",delegate{try{remote.Require(new ApiRequest{Op="mfa-enable",Password=password.Text,Code=code.Text,MfaSecret=start.MfaSecret});dlg.Close();MultiFactorPage();}catch(Exception ex){Message(ex.Message);}},true));
                    // The fonts created for the two boxes are disposed once the dialog closes.
                    dlg.ShowDialog(this);setup.Font.Dispose();codes.Font.Dispose();dlg.Dispose();
                }catch(Exception ex){Message(ex.Message);} },true));
            else { var code=Field(p,"Güncel doğrulama veya kurtarma kodu","");p.Controls.Add(Btn("Doğrulayarak kapat",delegate{try{remote.Require(new ApiRequest{Op="mfa-disable",Password=password.Text,Code=code.Text});MultiFactorPage();}catch(Exception ex){Message(ex.Message);}},false));}
            p.Controls.Add(L("",10));
        } catch (Exception ex){ShowOperationProblem(ex.Message,"Doğrulama için yardım",false);}
    }

    /// <summary>
    /// Local mode always allows access. With a server only the listed roles may read.
    /// </summary>
    bool CanReadMaterialPlanning { get { return remote == null || new[] { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" }.Contains(remote.Role); } }

    bool MaterialPlanningAccess() {
        if (CanReadMaterialPlanning) return true;
        var p = Page("Çok seviyeli malzeme planı");
        // A refused user sees this explanation page, and callers stop because the method returns
        // false.
        p.Controls.Add(L("Çok seviyeli malzeme planını bu lisans kapsamında sunucu merkezi olduğu için yalnızca yönetici / satış temsilcisi otomatik kuyruk-sırat kontrolleriyle göremez. Diğer kullanıcı profilleri izinleri aynı otomatik merkez hesabından geçemez.",14));
        return false;
    }

    void ShowMultiLevelPlan(string id) {
        if (!MaterialPlanningAccess()) return;
        try {
            // Local mode computes the plan directly, while server mode asks for "production-plan".
            // A null result is treated as a failure.
            var report=remote==null?data.MultiLevelPlan(id):remote.Require(new ApiRequest{Op="production-plan",ProductionJobKey=id}).MaterialPlanning;
            if (report == null) throw new InvalidOperationException("Malzeme planı alınamadı.");
            RenderMultiLevelPlan(report);
        } catch (Exception ex) {
            var page = Page("Malzeme planı alınamadı");
            // The failure page keeps the job in the tab Tag so the tab still points to it, and
            // offers a retry.
            if (tabs.SelectedTab != null) tabs.SelectedTab.Tag = new MaterialPlanningPageReference { Job = id };
            page.Controls.Add(L("Plan yüklenemedi; stok ve mali kayıtlar değiştirilmedi.\n"+ex.Message, 12));
            page.Controls.Add(Btn("Yeniden dene", delegate{ ShowMultiLevelPlan(id); }, true));
            page.Controls.Add(Btn("İş emirlerine dön", delegate{ ProductionPage(); }, false));
        }
    }

    void RenderMultiLevelPlan(MultiLevelMaterialPlan report) {
        if (!MaterialPlanningAccess()) return;
        var p=Page("Çok seviyeli plan / "+report.Job);
        if (tabs.SelectedTab != null) tabs.SelectedTab.Tag = new MaterialPlanningPageReference{ Job = report.Job };
        p.Controls.Add(L("Depo: "+report.Depot+" · Hedef: "+BusinessData.BusinessDay(report.Due).ToString("dd.MM.yyyy")+" · "+report.Rows.Count+" ihtiyaç satırı",13));
        p.Controls.Add(L("",10));
        var g=Table(new[]{"Seviye","Ürün kodu","Ürün","Birim","Reçete sürümü","Brüt ihtiyaç","Stoktan kullanım","Üretim önerisi","Satın alma önerisi"},300); g.Name="multiLevelNeeds";
        // A missing unit shows "Adet", and recipe version 0 shows a dash.
        foreach(var row in report.Rows) g.Rows.Add(row.Level,row.Item,row.Name,row.Unit??"Adet",row.RecipeVersion==0?"—":"v"+row.RecipeVersion,row.Required,row.UseStock,row.Produce,row.Purchase);
        g.Columns[2].FillWeight=190; p.Controls.Add(g);
        // A second table built from the same rows shows the stock, the blocks and the other jobs'
        // reservations.
        var stock=Table(new[]{"Ürün kodu","Ürün","Normal sarf","Fire ihtiyacı","Depo stoğu","Kalite blokesi","Diğer emir rezervi","Kullanılabilir"},210); stock.Name="multiLevelStocks";
        foreach(var row in report.Rows) stock.Rows.Add(row.Item,row.Name,row.Normal,row.Waste,row.OnHand,row.Blocked,row.OtherReserved,row.Available);
        stock.Columns[1].FillWeight=190; p.Controls.Add(stock);
        p.Controls.Add(L("",10));
        var panel=new FlowLayoutPanel{Width=1000,Height=110};
        panel.Controls.Add(Btn("Güncel planı hesapla",delegate{ShowMultiLevelPlan(report.Job);},true));
        // The CSV uses the grid's header texts as its column names.
        panel.Controls.Add(Btn("CSV ihtiyaç önerileri",delegate{export("coklu-malzeme-plani-"+report.Job+".csv",g.Rows.Cast<DataGridViewRow>().Select(r=>r.Cells.Cast<DataGridViewCell>().Select(c=>ValueText.Of(c)).ToArray()),g.Columns.Cast<DataGridViewColumn>().Select(c=>c.HeaderText).ToArray());},false));
        panel.Controls.Add(Btn("CSV stok ve rezervler",delegate{export("coklu-malzeme-stoklari-"+report.Job+".csv",stock.Rows.Cast<DataGridViewRow>().Select(r=>r.Cells.Cast<DataGridViewCell>().Select(c=>ValueText.Of(c)).ToArray()),stock.Columns.Cast<DataGridViewColumn>().Select(c=>c.HeaderText).ToArray());},false));
        // The purchase request button appears only for managers or in local mode, and only when
        // some row needs purchasing.
        if((remote==null || remote.Role=="Yönetici") && report.Rows.Any(x=>x.Purchase>0)) panel.Controls.Add(Btn("Eksiklerden alış talebi hazırla",delegate{MaterialPurchaseEditor(report);},false));
        panel.Controls.Add(Btn("İş emirlerine dön",delegate{ProductionPage();},false));
        p.Controls.Add(panel);
    }
}
