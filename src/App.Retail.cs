using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Shop floor helpers: till, basket, payment, receipt texts, quick products, scale, returns, shifts.
internal partial class App : Form
{
    /// <summary>Decimal texts of the scale and quantity fields are read and written culture-free.</summary>
    static readonly CultureInfo Cul = CultureInfo.InvariantCulture;
    /// <summary>The device chosen for a machine sale; none is chosen on this till, so the first depot is used.</summary>
    Control SelectedMachine;

    void Alert(string text, MessageBoxIcon icon) { Alert(text, Text, icon); }
    void Alert(string text, string title, MessageBoxIcon icon) { MessageBox.Show(this, text, title, MessageBoxButtons.OK, icon); }
    bool Confirm(string question) { return MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes; }
    static string Lira(decimal value) { return value.ToString("N2") + " ₺"; }
    static string UnitLabel(string unit) { return string.IsNullOrWhiteSpace(unit) ? "Adet" : unit.Trim(); }
    Label Label(string text) { return new Label { Text = text, AutoSize = true, ForeColor = ink, Margin = new Padding(6) }; }
    decimal Total() { return Due(); }

    /// <summary>Stock cards by id, for a decoded scale barcode.</summary>
    Dictionary<string, ItemCard> codes { get { return data.Items.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First()); } }

    /// <summary>Adds an item to the basket by id; an empty quantity text means one unit.</summary>
    void select(string id, string quantity, string source = "")
    {
        Product product = products.FirstOrDefault(p => p.Id == id);
        if (product == null) { MessageBox.Show("Ürün satışa yüklenmedi: " + id, source); return; }
        AddQuantity(product, string.IsNullOrWhiteSpace(quantity) ? 1m : decimal.Parse(quantity, Cul));
    }

    /// <summary>Rebuilds the page on screen after a change. The number is the caller's page; the open tab is the one rebuilt.</summary>
    void ShowPage(int page) { if (tabs != null && tabs.SelectedTab != null) Navigate(tabs.SelectedTab.Text); }

    /// <summary>F4: puts the caret in the till's product search box.</summary>
    void SearchProducts(DataGridView grid)
    {
        TextBox search = FindSaleSearch(grid == null || grid.FindForm() == null ? (Control)this : grid.FindForm());
        if (search != null) { search.Focus(); search.SelectAll(); }
    }

    void ProductCardPage() { Stock(); }

    /// <summary>Records a stock movement of an item. The opening quantity already lives on the card, so its movement is a record only.</summary>
    void RecordStockMovement(string item, string warehouse, string type, decimal qty, decimal cost, DateTime date, string note)
    {
        if (qty <= 0) return;
        Commit(delegate { data.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Date = date, Type = type, Item = item, To = type == StockMovementTypes.Opening ? null : warehouse, Qty = qty, Price = cost, Note = note }); });
    }

    void PublishCustomerPortal(string url, string pin)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Alert("Takip bağlantısı: " + url + (string.IsNullOrEmpty(pin) ? "" : "\nMüşteri kodu: " + pin), "Müşteri takibi", MessageBoxIcon.Information);
    }

    // ── Fields of the older dialogs ──
    TextBox Txt(FlowLayoutPanel f, string caption, string value = "") { return Field(f, caption, value ?? ""); }
    NumericUpDown Amount(FlowLayoutPanel f, string caption) { return Number(f, caption, 0, 0, 1000000000); }
    NumericUpDown Qty(FlowLayoutPanel f, string caption, decimal max) { var n = Number(f, caption, max, 0, Math.Max(0, max)); n.DecimalPlaces = 3; return n; }
    /// <summary>A quantity field whose decimals and step follow the unit (kg: 3, others: 2).</summary>
    NumericUpDown QuantityNumber(FlowLayoutPanel f, string caption, decimal value, string unit, decimal max)
    {
        var n = Number(f, caption, 0, 0, Math.Max(0, max));
        QuantityRules.Configure(n, unit);
        n.Value = Math.Min(n.Maximum, Math.Max(n.Minimum, value));
        return n;
    }
    UserControl Wrap(string title)
    {
        var u = new UserControl { Width = 1000, Height = 420 };
        u.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI Semibold", 13), ForeColor = ink });
        return u;
    }
    /// <summary>A page with a note, its table or body, and its action row.</summary>
    UserControl Page(string title, string note, Control body, Control actions, Control more = null)
    {
        FlowLayoutPanel p = Page(title);
        p.Controls.Add(L(note, 11));
        var u = new UserControl { Width = 1000, Height = new[] { body, actions, more }.Where(c => c != null).Sum(c => c.Height + 12) + 12 };
        var f = Flow(u, true); f.Padding = new Padding(0);
        foreach (Control c in new[] { body, actions, more }) if (c != null) f.Controls.Add(c);
        p.Controls.Add(u);
        return u;
    }
    /// <summary>Fills a choice with the stock cards, or shows the empty text when there is none.</summary>
    void Refill(ComboBox box, string empty)
    {
        box.Items.Clear();
        foreach (ItemCard x in data.Items.Where(x => !x.ServiceOnly).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) box.Items.Add(x.Id + " | " + x.Name);
        if (box.Items.Count == 0) { box.Items.Add(empty); box.Enabled = false; }
        box.SelectedIndex = 0;
    }
    /// <summary>Fills a choice with the given entries followed by the parties.</summary>
    void Refill(ComboBox box, string[] first)
    {
        box.Items.Clear();
        box.Items.AddRange(first);
        foreach (PartyCard x in data.Parties.Where(x => x.Id != BusinessData.RetailParty)) box.Items.Add(x.Id + " | " + x.Name);
        if (box.Items.Count > 0) box.SelectedIndex = 0;
    }

    // ── Basket ──
    void ChangeBasketQuantity()
    {
        if (grid == null || grid.CurrentRow == null || grid.CurrentRow.Index >= basket.Count) { MessageBox.Show("Önce sepette ürün seçin."); return; }
        BasketRow row = basket[grid.CurrentRow.Index];
        using (Form d = Editor("Satır miktarı"))
        {
            FlowLayoutPanel f = Flow(d, true);
            NumericUpDown qty = QuantityNumber(f, "Miktar / ürünün ana birimi", row.Qty, ProductQuantityUnit(row.Product), Math.Max(0.001m, row.Product.Stock));
            f.Controls.Add(Btn("Uygula", delegate {
                if (qty.Value <= 0) { MessageBox.Show("Miktar sıfırdan büyük olmalı."); return; }
                if (qty.Value > row.Product.Stock) { MessageBox.Show("Stok yetersiz."); return; }
                row.Qty = qty.Value; RefreshBasket(); d.Close();
            }, true));
            d.ShowDialog(this);
        }
    }

    /// <summary>Chooses the serial / lot of a basket row; an item that is not in the basket yet is refused.</summary>
    void AssignTracking(ItemCard item, int row)
    {
        if (item == null) return;
        if (row < 0 || row >= basket.Count) { MessageBox.Show("Önce ürünü sepete ekleyin."); return; }
        BasketRow line = basket[row];
        using (Form d = Editor("Sepet satırı / seri ve lot"))
        {
            FlowLayoutPanel f = Flow(d, true);
            Func<TraceSelection> trace = TraceFields(f, item.Id, line.Tracking);
            f.Controls.Add(Btn("Seçimi uygula", delegate { line.Tracking = trace(); RefreshBasket(); d.Close(); }, true));
            d.ShowDialog(this);
        }
    }

    List<CartLine> BasketLines() { return basket.Select(r => new CartLine { Tracking = WireJson.Clone(r.Tracking), Item = r.Product.Id, Qty = r.Qty, Price = r.Product.Price, VatRate = r.Product.VatRate, TaxIncluded = r.Product.TaxIncluded }).ToList(); }

    /// <summary>F1 / F2: sells the whole basket at once, in cash or as a card record (no POS charge), to the walk-in customer.</summary>
    void QuickRetailSale(bool card)
    {
        if (basket.Count == 0) { MessageBox.Show("Önce sepete ürün ekleyin."); return; }
        decimal due = Due();
        string batch = Guid.NewGuid().ToString("N");
        if (!CommitTradeSale(batch, BusinessData.RetailParty, BasketLines(), retainedDiscount, card ? 0 : due, card ? due : 0, card ? 0 : due, false)) return;
        basket.Clear(); retainedDiscount = 0; discount.Value = 0; RefreshBasket();
        SetQuickSaleStatus((card ? "Kart kaydıyla" : "Peşin") + " satış kaydedildi · " + Lira(due));
    }

    /// <summary>
    /// Saves the basket from the payment dialog, or with a "LOCAL-" chain id puts it in this
    /// computer's offline queue. Gives the change to hand back, or null when nothing was saved.
    /// </summary>
    decimal? ReceiptCheckout(decimal due, bool requireFull, decimal cash, decimal card, bool credit, PartyCard party, decimal change, bool tendered, string batch, string chain, string cardNote, bool clear, Dictionary<string, string> serials, Dictionary<string, string> lots)
    {
        if (basket.Count == 0) { MessageBox.Show("Sepet boş."); return null; }
        if (requireFull && !credit && cash + card < due) { MessageBox.Show("Ödeme yetersiz."); return null; }
        string partyId = party == null ? BusinessData.RetailParty : party.Id;
        decimal tender = tendered ? cash + change : cash;
        bool saved;
        receiptQueued = chain != null && chain.StartsWith("LOCAL-", StringComparison.Ordinal);
        if (receiptQueued) saved = QueueRetailBasket(batch, partyId, cash, card, tender, credit);
        else saved = CommitTradeSale(batch, partyId, BasketLines(), retainedDiscount, cash, card, tender, credit);
        if (!saved) return null;
        if (clear) { basket.Clear(); retainedDiscount = 0; discount.Value = 0; RefreshBasket(); }
        return change;
    }

    /// <summary>True when the last basket of the payment dialog went to the offline queue, not to the server.</summary>
    bool receiptQueued;
    void FinishReceiptSale(decimal? change, Form dialog)
    {
        if (!change.HasValue) return;
        dialog.Close();
        string done = receiptQueued ? "Sepet bu bilgisayarın çevrimdışı kuyruğuna alındı; sunucuya henüz kaydedilmedi" : "Satış kaydedildi";
        SetQuickSaleStatus(done + " · para üstü " + Lira(change.Value));
        MessageBox.Show(this, done + ". Para üstü: " + Lira(change.Value), "Satış");
    }

    // ── Receipt texts ──
    void SaveRetailReceiptOptions(RetailReceiptOptions options)
    {
        try
        {
            if (!Preferences.Set("retail:receipt-options", options.Checked())) throw new InvalidOperationException(Preferences.LastError ?? "Fiş ayarları kaydedilemedi.");
            MessageBox.Show(this, "Fiş yazı ayarları kaydedildi. Sonraki yazdırmada kullanılacak; geçmiş satışlar değişmedi.", "Fiş ayarları", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Fiş ayarları", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// A sample receipt: one 150 line with 20% VAT included (base 125, VAT 25) is sold in a freshly
    /// seeded business, so the live data gets no entry.
    /// </summary>
    string PreviewRetailReceipt(RetailReceiptOptions options)
    {
        BusinessData preview = BusinessData.Seed();
        preview.Business = string.IsNullOrWhiteSpace(options.BusinessName) ? data.Business : options.BusinessName;
        preview.Address = data.Address;
        preview.RetailSale("RECEIPT-OPTIONS-PREVIEW", BusinessData.RetailParty, new List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150, 0, 150, false);
        return RetailCheckout.Receipt(preview, "RECEIPT-OPTIONS-PREVIEW", 80, options);
    }

    // ── Quick products ──
    /// <summary>The saved quick product keys whose item still exists.</summary>
    List<QuickProductChoice> QuickChoices()
    {
        List<QuickProductChoice> saved = Preferences.Get<List<QuickProductChoice>>("retail:quick-products") ?? new List<QuickProductChoice>();
        return saved.Where(x => x != null && data.Items.Any(p => p.Id == x.Item)).ToList();
    }

    /// <summary>An image file for a quick product key, or null when it is missing, unreadable or too large (5 MB / 8000 px).</summary>
    internal static Image ReadQuickProductImage(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || new FileInfo(path).Length > 5 * 1024 * 1024) return null;
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (var image = Image.FromStream(stream))
            {
                if (image.Width > 8000 || image.Height > 8000) return null;
                return new Bitmap(image);
            }
        }
        catch { return null; }
    }

    void QuickProductsEditor()
    {
        var dialog = new QuickProductDialogContext();
        using (dialog.d = Editor("Hızlı ürün tuşları"))
        {
            var editor = new QuickProductEditorContext { dialog = dialog, app = this, choices = QuickChoices() };
            FlowLayoutPanel f = Flow(dialog.d, true);
            f.Controls.Add(L("En çok dört ürün; resim isteğe bağlıdır.", 10));
            editor.product = Select(f, "Ürün", data.Items.Where(x => !x.ServiceOnly).Select(x => x.Id + " | " + x.Name).ToArray());
            f.Controls.Add(Btn("Resim seç", editor.PickImage, false));
            editor.fileInfo = L("Resim seçilmedi", 10); f.Controls.Add(editor.fileInfo);
            f.Controls.Add(Btn("Ekle / resmi değiştir", editor.AddChoice, false));
            editor.list = new ListBox { Width = 600, Height = 110 }; f.Controls.Add(editor.list);
            f.Controls.Add(Btn("Seçileni kaldır", editor.RemoveChoice, false));
            f.Controls.Add(Btn("Kaydet", editor.Save, true));
            editor.render = editor.Render; editor.render();
            dialog.d.ShowDialog(this);
        }
    }

    /// <summary>Puts the quick product keys above the basket grid; they hide when the grid area is lower than 210 px.</summary>
    void InstallQuickProductTiles(DataGridView grid)
    {
        List<QuickProductChoice> choices = QuickChoices();
        var layout = grid.Parent as TableLayoutPanel;
        if (choices.Count == 0 || layout == null) return;
        TableLayoutPanelCellPosition cell = layout.GetCellPosition(grid);
        var panel = new QuickProductPanelContext { app = this };
        panel.host = new TableLayoutPanel { Name = "saleQuickProducts", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = grid.Margin, Padding = Padding.Empty };
        panel.host.RowStyles.Add(new RowStyle(SizeType.Absolute, 84)); panel.host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.tiles = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = choices.Count, RowCount = 1, Margin = Padding.Empty };
        foreach (QuickProductChoice choice in choices)
        {
            panel.tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / choices.Count));
            var tile = new QuickProductTileContext { panel = panel, choice = choice, image = ReadQuickProductImage(choice.Image) };
            ItemCard item = data.Items.First(tile.IsChoice);
            Button b = Btn(item.Name, tile.AddToBasket, false);
            b.AutoSize = false; b.Dock = DockStyle.Fill; b.MinimumSize = Size.Empty; b.Margin = new Padding(3);
            if (tile.image != null) { b.Image = tile.image; b.TextImageRelation = TextImageRelation.ImageBeforeText; b.Disposed += tile.OnDisposed; }
            panel.tiles.Controls.Add(b);
        }
        layout.Controls.Remove(grid);
        grid.Margin = Padding.Empty;
        panel.host.Controls.Add(panel.tiles, 0, 0); panel.host.Controls.Add(grid, 0, 1);
        layout.Controls.Add(panel.host, cell.Column, cell.Row);
        panel.fit = panel.Fit;
        panel.host.Resize += panel.OnResize;
    }

    /// <summary>The tool buttons' look after the sale page lays them out again.</summary>
    void ApplyTouchButtonStyle(Button b)
    {
        b.AutoSize = false; b.Margin = new Padding(3); b.Padding = new Padding(2); b.Font = new Font("Segoe UI", 9);
        b.TextAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>Selects the row of the barcode in a result grid (its first column); false when none has it.</summary>
    bool TrySelectProduct(DataGridView results, string barcode)
    {
        foreach (DataGridViewRow row in results.Rows)
            if (Convert.ToString(row.Cells[0].Value) == barcode) { results.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(c => c.Visible); return true; }
        return false;
    }

    // ── Sales profit ──
    sealed class SaleProfitLine { public string Date, Item, Kind; public decimal Quantity, Net, Cost, Profit; }

    /// <summary>Every sale and sale return with its net without VAT, the cost recorded at sale time and the gross profit; returns count negative.</summary>
    List<SaleProfitLine> ProfitRows()
    {
        return data.Entries.Where(e => !e.Cancelled && (e.Type == "Satış" || e.Type == "Satış iadesi")).OrderBy(e => e.Date).Select(e =>
        {
            decimal sign = e.Type == "Satış" ? 1 : -1, cost = e.SaleCost == null ? 0 : e.SaleCost.Amount;
            return new SaleProfitLine { Date = e.Date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), Item = data.Name(data.Items, e.Item), Kind = e.Type, Quantity = sign * e.Qty, Net = sign * e.NetAmount, Cost = sign * cost, Profit = sign * (e.NetAmount - cost) };
        }).ToList();
    }

    /// <summary>Asks where to save and writes a title line, the header and the rows as UTF-8 CSV. Null when cancelled.</summary>
    string SaveAccountingCsv(string title, string header, IEnumerable<string> rows)
    {
        using (var d = new SaveFileDialog { Filter = "CSV tablo|*.csv", FileName = title.ToLowerInvariant().Replace(' ', '-') + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv", OverwritePrompt = true })
        {
            if (d.ShowDialog(this) != DialogResult.OK) return null;
            File.WriteAllText(d.FileName, title + Environment.NewLine + header + Environment.NewLine + string.Join(Environment.NewLine, rows) + Environment.NewLine, new System.Text.UTF8Encoding(true));
            return d.FileName;
        }
    }
}
