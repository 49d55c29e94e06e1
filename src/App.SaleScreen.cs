/*
 * Builds the barcode sale tab: a scan box, the basket grid, a fixed payment column and a bottom
 * strip of tools, plus a name-search dialog, a manager-only gross-profit report and small helpers
 * that read command-line options and a connection profile. ProSale builds the controls and hands
 * the bottom tool panel to InstallFixedSaleTools, which moves the buttons, filters and catalog
 * into a new arrangement and returns a delegate that reflows them by width. ProSale's fit delegate
 * calls it and copies the height it leaves in bottom.Tag into the page's last layout row. A scan
 * goes first to TryFindSaleProduct, which adds a single name match or opens ShowSaleNameMatches,
 * and only falls back to barcode decoding when it returns false. The basket, discount,
 * retainedDiscount, grid, sum and saleTaxBreakdown fields are shared with the basket refresh and
 * payment code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form
{
    // ---- Touch catalog, basket and export/print ------------------------

    Action InstallFixedSaleTools(FlowLayoutPanel bottom) {
        // The reachable widgets and handlers remain in their installed objects;
        // only the clipped, detached outer hosts are removed from the viewport.
        var buttons = bottom.Controls.OfType<Button>().ToList();
        // Single() throws unless the panel tree holds exactly one control with this name, so
        // touchSearch, touchCategory and touchCatalog must already be installed when this runs.
        var dockedSearch = bottom.Controls.Find("touchSearch", true).Single();
        var dockedCategory = bottom.Controls.Find("touchCategory", true).Single();
        var catalog = bottom.Controls.Find("touchCatalog", true).Single();
        bottom.AutoScroll = false;
        bottom.WrapContents = false;
        bottom.FlowDirection = FlowDirection.TopDown;
        bottom.Padding = Padding.Empty;
        bottom.Name = "saleFixedTools";
        // The children are copied to an array first, because removing controls while enumerating
        // the live collection would fail. The buttons, filters and catalog were all captured
        // above, so nothing is lost.
        foreach (Control c in bottom.Controls.Cast<Control>().ToArray()) bottom.Controls.Remove(c);
        var table = new TableLayoutPanel { Name = "saleFrequentButtons", Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
        // The product-list button is only added to the list here; it reaches the screen when the
        // delegate places every listed button into the table.
        var productAdd = Btn("Ürün listesi", ProductCardPage); buttons.Add(productAdd);
        foreach (var b in buttons) {
            // These two long captions get a line break so they fit inside the fixed 40 px button
            // rows.
            if (b.Text == "Canlı teraziden miktar al") b.Text = "Canlı teraziden\nmiktar al";
            if (b.Text == "Çevrimdışı kuyruk") b.Text = "Çevrimdışı\nkuyruk";
            b.AutoSize = false; b.MinimumSize = Size.Empty; b.Margin = new Padding(3);
            b.Padding = new Padding(2); b.Font = new Font("Segoe UI", 9);
            b.Dock = DockStyle.Fill;
        }
        // The captions are snapshotted after the line breaks are added, and the delegate puts each
        // one back on every reflow. Text changed elsewhere is therefore overwritten on the next
        // layout pass.
        var toolCaptions = buttons.ToDictionary(b => b, b => b.Text);
        var filters = new TableLayoutPanel {
            Name = "saleProductFilters", ColumnCount = 2, RowCount = 1, Height = 30, Margin = Padding.Empty
        };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        dockedCategory.Dock = DockStyle.Fill; dockedSearch.Dock = DockStyle.Fill;
        dockedCategory.Margin = new Padding(3); dockedSearch.Margin = new Padding(3);
        filters.Controls.Add(dockedCategory, 0, 0);
        filters.Controls.Add(dockedSearch, 1, 0);
        dockedSearch.AccessibleName = "Ürün adı / barkod ara — F4";
        bottom.Controls.Add(table);
        bottom.Controls.Add(filters);
        // The catalog is added back hidden, after the filter row.
        catalog.Visible = false;
        bottom.Controls.Add(catalog);
        // These two values are captured by the closure and cache the last layout, so repeated fit
        // calls at the same width return early without rebuilding the table.
        int lastWidth = -1, lastColumns = -1;
        return delegate {
            // Width picks the column count: 1200 or more gives 4, 780 to 1199 gives 3, 470 to 779
            // gives 2, and anything narrower gives 1. For example, 900 px gives 3 columns.
            int width = Math.Max(1, bottom.ClientSize.Width), columns;
            if (width >= 1200) columns = 4;
            else if (width >= 780) columns = 3;
            else if (width >= 470) columns = 2;
            else columns = 1;
            if (lastWidth == width && lastColumns == columns) return;
            lastWidth = width; lastColumns = columns;
            table.SuspendLayout();
            table.Controls.Clear(); table.ColumnStyles.Clear(); table.RowStyles.Clear();
            table.ColumnCount = columns; table.Width = width;
            // Ceiling division plus one extra row. For example, 9 buttons in 3 columns give 3 + 1
            // = 4 rows, so the table is 160 px tall.
            int rows = (buttons.Count + columns - 1) / columns + 1;
            int result = 40, column = 0;
            for (int index = 0; index < rows; index++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, result));
            for (int col = 0; col < columns; col++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int index = 0; index < buttons.Count; index++) {
                var button = buttons[index];
                button.Text = toolCaptions[button];
                button.AutoEllipsis = false;
                // A button is restyled only if something changed its dock or minimum size since
                // the last pass. Otherwise ApplyTouchButtonStyle is skipped.
                if ((button.Dock != DockStyle.Fill) || button.MinimumSize != Size.Empty) {
                    button.Dock = DockStyle.Fill; button.MinimumSize = Size.Empty;
                    ApplyTouchButtonStyle(button);
                }
                // The row is index / columns and the column wraps back to 0. With 3 columns,
                // button 4 lands in row 1, column 1.
                table.Controls.Add(button, column, index / columns);
                column++;
                if (column == columns) column = 0;
            }
            // The tools need 40 per row plus 34 for the filters; the page's fit reserves that for
            // the bottom row.
            table.Height = rows * result; filters.Width = width; bottom.Tag = rows * result + 34;
            table.ResumeLayout();
        };
    }
    /// <summary>
    /// Returns false only for empty input, a known barcode, an alternate barcode or all-digit text,
    /// which tells the caller to decode the text as a barcode. Every other path returns true, even
    /// when the name dialog is cancelled.
    /// </summary>
    bool TryFindSaleProduct(string text, TextBox input) {
        var query = (text ?? "").Trim();
        if (query.Length == 0 || data.Items.Any(item => item.Barcode == query) ||
            data.ResolveAlternateBarcode(query) != null || query.All(char.IsDigit)) return false;
        // A single match is added directly only if its barcode is also found in products, with
        // stock of at least 1 and a positive price. Any other result, including several matches or
        // none, opens the chooser dialog.
        var matches = SaleProductSearch.Find(data.Items, query);
        if (matches.Count == 1) {
            // Matches are searched in data.Items, but the object added to the basket comes from
            // products, matched by barcode.
            var a = products.FirstOrDefault(item => item.Barcode == matches[0].Resolved.Barcode);
            if (a != null && a.Stock >= 1 && a.Price > 0) {
                Add(a);
                input.Clear();
                input.Focus();
                return true;
            }
        }
        ShowSaleNameMatches(query, input);
        return true;
    }
    /// <summary>
    /// Modal chooser: typing in the query box refills the grid, and Enter, a double click or the
    /// button adds the selected row with the chosen quantity.
    /// </summary>
    void ShowSaleNameMatches(string query, TextBox input) {
        using (var form = new Form { Text = "Ürün adıyla ara / seç", Width = 820, Height = 510, MinimumSize = new Size(680, 400), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg, MinimizeBox = false, MaximizeBox = false }) {
            // The dialog height is capped at the screen's working area minus 30 px, so it fits on
            // short screens.
            form.Height = Math.Min(form.Height, Screen.FromControl(this).WorkingArea.Height - 30);
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 4 };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            form.Controls.Add(page);
            var search = new TextBox { Name = "saleNameQuery", Text = query, MaxLength = 200, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14) };
            page.Controls.Add(search, 0, 0);
            var results = Table(new[] { "Kod", "Ürün", "Barkod", "Stok", "Birim", "Fiyat (₺)", "Durum" }, 240);
            results.Name = "saleNameMatches";
            results.Dock = DockStyle.Fill;
            // The hidden code column holds the barcode; the product itself travels in each row's
            // Tag.
            results.Columns[0].Visible = false;
            results.Columns[3].DefaultCellStyle.Format = "0.###";
            results.Columns[5].DefaultCellStyle.Format = "N2";
            results.Columns[1].FillWeight = 200;
            results.Columns[2].FillWeight = 150;
            results.Columns[6].FillWeight = 180;
            page.Controls.Add(results, 0, 1);
            var status = new Label { Name = "saleNameStatus", Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
            page.Controls.Add(status, 0, 2);
            var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            page.Controls.Add(controls, 0, 3);
            controls.Controls.Add(new Label { Text = "Miktar", AutoSize = true, Margin = new Padding(4, 10, 4, 0) });
            // The quantity ranges from 0.01 upward and starts at 1; its maximum is replaced with
            // the selected row's stock in selection().
            var qty = new NumericUpDown { Name = "saleNameQuantity", Width = 100, Minimum = 0.01m, Maximum = 1000000, Value = 1, DecimalPlaces = 2 };
            controls.Controls.Add(qty);
            var choose = Btn("Seçileni sepete ekle", () => { }, true);
            choose.Name = "saleNameChoose";
            controls.Controls.Add(choose);
            var cancel = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
            controls.Controls.Add(cancel);
            form.CancelButton = cancel;
            // filling blocks re-entrant calls to fill while the grid is being rebuilt.
            bool filling = false;
            // total holds the row count from the last fill. Enter in the search box only accepts
            // when it is above zero.
            int total = 0;
            Action selection = () => {
                choose.Enabled = results.CurrentRow != null;
                if (results.CurrentRow != null)
                    qty.Maximum = Convert.ToDecimal(results.CurrentRow.Cells[3].Value, CultureInfo.InvariantCulture);
            };
            Action fill = () => {
                if (results.IsDisposed || filling) return;
                filling = true;
                try {
                    results.Rows.Clear();
                    // Search runs over products sorted by name under the current culture.
                    var ordered = products.OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
                    var visible = SaleProductSearch.Find(ordered, search.Text);
                    foreach (var result in visible) {
                        // Prefers the matching entry in the live products list and falls back to
                        // the resolved search item.
                        var product = result.Find(products) ?? result.Resolved;
                        int row = results.Rows.Add(product.Barcode, product.Name, product.Barcode, product.Stock,
                            UnitLabel(product.Unit), product.Price.ToString("N2"), SaleProductSearch.DescribeMatch(result));
                        results.Rows[row].Tag = product;
                    }
                    // When the search finds exactly one result and it is an exact barcode match,
                    // that row is preselected.
                    var exact = visible.Count == 1 && visible[0].Kind == SaleBarcodeMatch.Exact ? visible[0].Resolved : null;
                    if (exact != null) TrySelectProduct(results, exact.Barcode);
                    total = results.Rows.Count;
                    choose.Enabled = results.CurrentRow != null;
                    // Red status text and a pink search box mean no rows; teal text and a green
                    // box mean rows were found for a non-empty query.
                    status.ForeColor = results.Rows.Count == 0 ? Color.FromArgb(140, 36, 36) : Color.FromArgb(8, 118, 126);
                    status.Text = results.Rows.Count == 0
                        ? "Aranan ürün yok. İsteğe bağlı birden çok kelimeyi (ör. su 1) ve A9-59 gibi kodu deneyin."
                        : "En iyi eşleşmeler üstte gösterilir (kod/barkod/ad/A9-59/çok kelime); Enter → Seçileni sepete ekle.";
                    if (total == 0) search.BackColor = Color.FromArgb(255, 239, 239);
                    else if (!string.IsNullOrWhiteSpace(search.Text)) search.BackColor = Color.FromArgb(232, 247, 242);
                    selection();
                } finally {
                    filling = false;
                }
            };
            // Adds the product stored in the selected row's Tag with the spinner's quantity,
            // clears the caller's input and closes the dialog with OK. It does nothing when no row
            // is selected.
            Action accept = () => {
                var product = results.CurrentRow == null ? null : results.CurrentRow.Tag as Product;
                if (product == null) return;
                AddQuantity(product, qty.Value);
                input.Clear();
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            choose.Click += delegate { accept(); };
            results.SelectionChanged += delegate { selection(); };
            results.CellDoubleClick += delegate { if (results.CurrentRow != null) choose.PerformClick(); };
            // Enter is suppressed so the grid does not move to the next row; it triggers the add
            // button instead.
            results.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Enter) return;
                e.Handled = e.SuppressKeyPress = true;
                if (results.CurrentRow != null) choose.PerformClick();
            };
            search.TextChanged += delegate { fill(); };
            // Enter in the query box accepts the current row. If no row is selected, accept
            // returns without closing.
            search.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Enter) return;
                e.Handled = e.SuppressKeyPress = true;
                if (total > 0) accept();
            };
            // Filled once before showing, so the query passed in is already matched when the
            // dialog opens.
            fill();
            form.Shown += delegate { search.Focus(); search.SelectAll(); };
            form.ShowDialog(this);
            // Focus goes back to the scan box once the dialog closes, if that box still exists.
            if (!input.IsDisposed) input.Focus();
        }
    }
    /// <summary>
    /// Depth-first search of the control tree for the first control named touchSearch. If that
    /// control is not a TextBox, null is returned at once and its siblings are not searched.
    /// </summary>
    TextBox FindSaleSearch(Control root) {
        if (root.Name == "touchSearch") return root as TextBox;
        foreach (Control child in root.Controls) {
            var found = FindSaleSearch(child);
            if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Only the manager role may open this page; any other role gets an UnauthorizedAccessException
    /// thrown to the caller.
    /// </summary>
    void SalesProfitPage() {
        if (CurrentTradeRole != "Yönetici") {
            throw new UnauthorizedAccessException("Bu rapor yalnız yöneticiye açıktır.");
        }
        var page = Page("Satış maliyeti / brüt kâr"); page.Controls.Add(L("İndirim sonrası KDV hariç satış − satış anındaki KDV hariç alış maliyeti = brüt kâr. İşletme giderleri düşülmemiştir.", 11));
        var row = new FlowLayoutPanel { Width = 1000, Height = 48 }; TurkishDateTimePicker start = new TurkishDateTimePicker { Value = DateTime.Today, Width = 200 }, end = new TurkishDateTimePicker { Value = DateTime.Today, Width = 200 }; row.Controls.Add(start); row.Controls.Add(end); page.Controls.Add(row);
        var summary = L("", 13); page.Controls.Add(summary); var t = Table(new[] { "Tarih", "Ürün", "İşlem", "Miktar", "Net satış (₺)", "Alış maliyeti (₺)", "Brüt kâr (₺)" }, 340); page.Controls.Add(t);
        Action render = delegate {
            t.Rows.Clear();
            var from = start.Value.Date;
            var through = end.Value.Date;
            // Each profit row's date text must match "dd.MM.yyyy HH:mm" exactly, or ParseExact
            // throws out of render. Only the date part is kept for filtering.
            var allRows = ProfitRows().Select(item => new {
                Row = item,
                SaleDate = DateTime.ParseExact(item.Date, "dd.MM.yyyy HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture).Date
            }).ToList();
            // Both ends are inclusive by calendar day. If the start date is after the end date,
            // the list is empty and the total is 0,00.
            var profitRows = allRows
                .Where(item => item.SaleDate >= from && item.SaleDate <= through)
                .Select(item => item.Row).ToList();
            foreach (var item in profitRows) t.Rows.Add(item.Date, item.Item, item.Kind, item.Quantity.ToString("0.###"),
                item.Net.ToString("N2"), item.Cost.ToString("N2"), item.Profit.ToString("N2"));
            // The total covers only the filtered rows now shown in the grid.
            summary.Text = "Brüt kâr: " + profitRows.Sum(item => item.Profit).ToString("N2") + " ₺";
        };
        start.ValueChanged += delegate { render(); };
        end.ValueChanged += delegate { render(); };
        page.Controls.Add(Btn("Yenile", render));
        page.Controls.Add(Btn("Hareketli ortalama maliyet analizi", AverageInventoryPage));
        page.Controls.Add(Btn("Yönetici raporunu CSV aktar", delegate {
            if (t.Rows.Count == 0) { Say("Rapor listesinde dışa aktarılacak kayıt yok."); return; }
            // Each grid row becomes one semicolon-joined line, with every cell passed through
            // CsvFormat.Cell. The confirmation appears only when a file path comes back.
            var file = SaveAccountingCsv("SATIS MALIYETI VE BRUT KARI", "Tarih;Ürün;İşlem;Miktar;Net satış;Alış maliyeti;Brüt kâr",
                t.Rows.Cast<DataGridViewRow>().Select(r => string.Join(";", r.Cells.Cast<DataGridViewCell>().Select(c => CsvFormat.Cell(c.Value is decimal ? ((decimal)c.Value).ToString("N2") : Convert.ToString(c.Value ?? ""))))));
            if (file != null) Say("Kıyaslamalı yönetici raporu kaydedildi:\n" + file);
        }));
        // The first render uses today for both ends of the range.
        render();
    }
    /// <summary>
    /// Sums net and VAT over the basket twice, once with no discount and once with the current
    /// basket discount. The discount line is the difference of the two nets: an undiscounted net of
    /// 100 and a discounted net of 90 shows 10,00. It does nothing while the label is missing or
    /// disposed.
    /// </summary>
    void RefreshSaleTaxBreakdown() {
        if (saleTaxBreakdown == null || saleTaxBreakdown.IsDisposed) return;
        var currentNet = basket.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price, 0,
            r.Product.VatRate, r.Product.TaxIncluded).Net);
        var net = basket.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price, discount.Value,
            r.Product.VatRate, r.Product.TaxIncluded).Net);
        var vat = basket.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price, discount.Value,
            r.Product.VatRate, r.Product.TaxIncluded).Vat);
        saleTaxBreakdown.Text = "Ürün bedeli (KDV hariç): " + currentNet.ToString("N2") + " ₺" +
            "\nİndirim (KDV hariç): " + (currentNet - net).ToString("N2") + " ₺" +
            "\nKDV tutarı: " + vat.ToString("N2") + " ₺";
    }
    /// <summary>
    /// Rebuilds the barcode sale tab from scratch each time it is called, reusing the tab that
    /// OpenTab returns.
    /// </summary>
    void ProSale() {
        MinimumSize = new Size(900, 600);
        var page = (TabPage)OpenTab("Barkodlu satış");
        // Old controls are disposed, not just removed. Disposing the previous scan box also runs
        // its Disposed handler, which unhooks that build's Enter handler from the page.
        foreach (Control existing in page.Controls.Cast<Control>().ToArray()) existing.Dispose();
        page.Controls.Clear();
        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2, RowCount = 4, BackColor = bg
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Card actions need two full Turkish lines; the payment column is fixed at 310 px.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        page.Controls.Add(layout);
        var heading = new Label {
            Name = "professionalSaleHeading",
            Text = "Barkodlu satış · F11: fiş al\n" +
                (remote == null ? "AYRI DENEME ALANI" :
                    data.Business) + " / Merkez depo",
            Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 14), ForeColor = ink
        };
        layout.Controls.Add(heading, 0, 0); layout.SetColumnSpan(heading, 1);
        var barcode = new BarcodeInput {
            Name = "saleBarcode",
            AccessibleName = "Ürün adı veya barkod — Enter ile ara / ekle",
            Dock = DockStyle.Fill, Font = new Font("Consolas", 19),
            Margin = new Padding(0, 2, 12, 2)
        };
        var scanRow = new TableLayoutPanel { Name = "saleScanPanel", Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        scanRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scanRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
        scanRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(scanRow, 0, 1);
        scanRow.Controls.Add(barcode, 0, 0);
        // Name search runs first. Only when it declines is the text decoded into an item id and
        // quantity. Any failure, such as an unknown code or an id missing from products, is shown
        // with Say, and the text stays in the box.
        Action scan = delegate {
            var query = barcode.Text.Trim();
            if (query.Length == 0) return;
            if (TryFindSaleProduct(query, barcode)) return;
            // Barcodes, package barcodes and weighed-item barcodes are decoded into an item and quantity.
            try { ScannedItem decoded = data.DecodeBarcode(query); AddQuantity(products.First(x => x.Id == decoded.Item), decoded.Qty); barcode.Clear(); }
            catch (Exception ex) { Say(ex.Message); }
        };
        barcode.ScanCompleted += delegate { scan(); };
        var search = Btn("Ara / ekle", scan, true); search.MinimumSize = Size.Empty; search.Dock = DockStyle.Fill;
        scanRow.Controls.Add(search, 1, 0);
        // grid is a shared field. The remove-line button below uses its current row index as the
        // basket index, so grid rows must stay in basket order.
        grid = Table(new[] { "Ürün", "Miktar", "Birim fiyat (₺)", "Tutar (₺)" }, 250);
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.RowTemplate.Height = 52;
        grid.Dock = DockStyle.Fill; grid.Margin = new Padding(0, 0, 15, 12); layout.Controls.Add(grid, 0, 2);
        InstallQuickProductTiles(grid);
        var payment = new TableLayoutPanel {
            Name = "salePaymentPanel", Dock = DockStyle.Fill, BackColor = Color.White,
            Padding = new Padding(9), ColumnCount = 1, RowCount = 3, Margin = new Padding(0)
        };
        payment.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        payment.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        payment.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        payment.RowStyles.Add(new RowStyle(SizeType.Absolute, 216));
        // The payment panel spans layout rows 1 to 3 in the right column; row 0 of that column
        // holds the caption label.
        layout.Controls.Add(payment, 1, 1); layout.SetRowSpan(payment, 3);
        layout.Controls.Add(new Label {
            Text = "Ödeme özeti\nTRY / Türk lirası", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 12), ForeColor = Color.FromArgb(76, 95, 132),
            Padding = new Padding(6, 6, 0, 0)
        }, 1, 0);
        // The discount field and its label travel together in one scrollable group.
        var paymentSettings = new FlowLayoutPanel {
            Name = "salePaymentSettings",
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true,
            Padding = Padding.Empty, Margin = Padding.Empty
        };
        payment.Controls.Add(paymentSettings, 0, 0);
        const string discountCaption = "Sepet indirimi (%)";
        var discountLabel = L(discountCaption, 10);
        discountLabel.Margin = new Padding(1, 0, 1, 1);
        paymentSettings.Controls.Add(discountLabel);
        // A second copy of the discount caption is added hidden.
        var relocatedDiscountLabel = L(discountCaption, 10); relocatedDiscountLabel.Margin = new Padding(2, 2, 2, 3);
        relocatedDiscountLabel.Visible = false;
        paymentSettings.Controls.Add(relocatedDiscountLabel);
        // The spinner starts from retainedDiscount and writes every change back to it, so the
        // discount survives a rebuild of this tab.
        discount = new NumericUpDown {
            Minimum = 0, Maximum = 100, DecimalPlaces = 2,
            Width = 220, Value = retainedDiscount, Margin = new Padding(1, 0, 1, 0)
        };
        discount.ValueChanged += delegate { retainedDiscount = discount.Value; RefreshBasket(); };
        paymentSettings.Controls.Add(discount);
        var payButtons = new TableLayoutPanel {
            Name = "salePinnedActions", Dock = DockStyle.Fill,
            ColumnCount = 1, RowCount = 3, Margin = new Padding(0)
        };
        payButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The three action rows total 64 + 64 + 44 = 172 px, inside the 216 px row the payment
        // panel gives them.
        foreach (float rowHeight in new float[] { 64f, 64f, 44f }) {
            var height = (float)rowHeight;
            payButtons.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        } payment.Controls.Add(payButtons, 0, 2);
        sum = new Label { Name = "saleTotal", Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 17), ForeColor = teal, Margin = new Padding(2) };
        payButtons.Controls.Add(sum, 0, 0);
        var paymentPair = new TableLayoutPanel {
            Name = "quickSalePayments", Dock = DockStyle.Fill,
            ColumnCount = 2, RowCount = 1, Margin = new Padding(0)
        };
        paymentPair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        paymentPair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        paymentPair.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var cash = Btn("Peşin sat", () => QuickRetailSale(false), true);
        cash.Name = "cashSaleButton";
        var cardSale = Btn("Kredi kartıyla\nsat", () => QuickRetailSale(true));
        cardSale.Name = "cardSaleButton";
        foreach (Button buy in new[] { cash, cardSale }) {
            buy.AutoSize = false; buy.AutoEllipsis = false;
            buy.Dock = DockStyle.Fill; buy.MinimumSize = Size.Empty; buy.Margin = new Padding(3); buy.Padding = new Padding(5);
            buy.TextAlign = ContentAlignment.MiddleCenter;
        }
        paymentPair.Controls.Add(cash, 0, 0); paymentPair.Controls.Add(cardSale, 1, 0);
        payButtons.Controls.Add(paymentPair, 0, 1);
        var pay = Btn("Diğer ödeme / veresiye", Pay);
        pay.Name = "otherPaymentButton";
        pay.AutoSize = false; pay.AutoEllipsis = false;
        pay.MinimumSize = Size.Empty; pay.Dock = DockStyle.Fill; pay.Margin = new Padding(3);
        payButtons.Controls.Add(pay, 0, 2);
        saleTaxBreakdown = new Label {
            Name = "saleTaxBreakdown",
            Text = "KDV ürün kartından hesaplanır.\nKart kaydı POS çekimi yapmaz.",
            Dock = DockStyle.Fill, AutoSize = false,
            Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(76, 95, 132),
            Margin = new Padding(2), MaximumSize = new Size(270, 0)
        };
        payment.Controls.Add(saleTaxBreakdown, 0, 1);
        // Frequently used tools; their final layout is installed by InstallFixedSaleTools.
        var bottom = new FlowLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0),
            AutoScroll = true
        };
        bottom.Controls.Add(Btn("Adet +", delegate { Adjust(1); }));
        bottom.Controls.Add(Btn("Adet −", delegate { Adjust(-1); }));
        // Removes the basket entry at the grid's current row and refreshes the basket; nothing
        // happens when no row is selected.
        bottom.Controls.Add(Btn("Satırı kaldır", delegate { if (grid.CurrentRow != null) { basket.RemoveAt(grid.CurrentRow.Index); RefreshBasket(); } }));
        bottom.Controls.Add(Btn("Beklet", HoldCart));
        bottom.Controls.Add(Btn("Bekleyenler", HeldCartList));
        bottom.Controls.Add(Btn("Çevrimdışı kuyruk", OfflineQueuePage));
        bottom.Controls.Add(Btn("Yeni müşteri", delegate { PartyEditor(null, true); }));
        bottom.Controls.Add(Btn("Yeni ürün", delegate { ItemEditor(null, true); }));
        // InstallTouchCatalog must run before InstallFixedSaleTools, because the latter looks up
        // touchSearch, touchCategory and touchCatalog by name.
        InstallTouchCatalog(bottom, barcode); layout.Controls.Add(bottom, 0, 3); layout.SetColumnSpan(bottom, 1);
        EventHandler refocus = delegate { if (!barcode.IsDisposed) barcode.Focus(); };
        // Every tool button returns focus to the scan box after its click, so the next scan goes
        // there.
        foreach (Button b in FindButtons(bottom)) b.Click += refocus;
        pay.Click += delegate { if (!barcode.IsDisposed) barcode.Focus(); };
        // fitTools stays null until InstallFixedSaleTools returns, so fit calls raised by the
        // events hooked before that do nothing.
        Action fitTools = null;
        bool fitting = false;
        Action fit = delegate {
            // The guard stops the row-height change below from re-entering fit through the
            // layout's SizeChanged event.
            if (fitting || page.ClientSize.Width <= 0) return;
            fitting = true;
            try {
                // bottom.Tag holds rows × 40 + 34 from the tools delegate, and 6 px is added. For
                // example, 4 tool rows give 160 + 34 + 6 = 200 px for the bottom row.
                if (fitTools != null) { fitTools(); layout.RowStyles[3].Height = Convert.ToInt32(bottom.Tag) + 6; }
            } finally {
                fitting = false;
            }
        };
        layout.SizeChanged += delegate { fit(); };
        layout.VisibleChanged += delegate { fit(); };
        cardSale.FontChanged += delegate { fit(); };
        sum.TextChanged += delegate { fit(); };
        InstallCashierShortcuts(page, barcode, cash, cardSale, pay, bottom);
        fitTools = InstallFixedSaleTools(bottom);
        FitSaleNavigation(page);
        RefreshBasket();
        fit();
        // Each time the page is entered, fit runs again once from the message queue and once more
        // from a one-shot 340 ms timer that stops and disposes itself.
        EventHandler ready = delegate {
            page.BeginInvoke((MethodInvoker)delegate { fit(); });
            var settle = new System.Windows.Forms.Timer { Interval = 340 };
            settle.Tick += delegate {
                settle.Stop(); settle.Dispose();
                fit();
            };
            settle.Start();
        }; page.Enter += ready; barcode.Disposed += delegate {
            page.Enter -= ready;
        };
        barcode.Focus();
    }

    /// <summary>
    /// The pending file sits in the same folder as profileFile.
    /// </summary>
    string pendingFile { get { return Path.Combine(Path.GetDirectoryName(profileFile), "pending.bin"); } }
    /// <summary>
    /// Re-reads the command line on every access; true when any argument equals --demo.
    /// </summary>
    bool sandbox { get { return System.Environment.GetCommandLineArgs().Contains("--demo"); } }

    /// <summary>
    /// The first --server-root that has a following argument wins and is made absolute. Without
    /// one, the path falls back to a folder under the common application data directory.
    /// </summary>
    string InstalledServerRoot() {
        var args = Environment.GetCommandLineArgs();
        for (int i = 1; i < args.Length - 1; i++)
            if (args[i] == "--server-root") return Path.GetFullPath(args[i + 1]);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SysaNix", "Server012");
    }

    string SessionCaption() {
        // Without a remote session, the caption is the sandbox text; otherwise it joins the
        // business name, the remote's name and its role.
        return remote == null ? "AYRI DENEME ALANI" : business + "  /  " + remote.Name + "  /  " + remote.Role;
    }

    /// <summary>
    /// Tries profileFile first, then connection.json under the server root. A file is used only if
    /// it exists, decodes and can construct a BusinessClient; any exception skips to the next file,
    /// and null means neither worked.
    /// </summary>
    ConnectionProfile ReadLoginProfile() {
        foreach (var file in new[] { profileFile, Path.Combine(InstalledServerRoot(), "connection.json") }) {
            try {
                if (!File.Exists(file)) continue;
                var result = WireJson.Decode<ConnectionProfile>(File.ReadAllText(file));
                new BusinessClient(result); return result;
            } catch { }
        }
        return null;
    }
}
