/*
 * Gathers the shell's helpers that the pages of App call: message boxes, tr-TR amounts, the page
 * toolkit, tab drawing and navigation, per-user grid column layouts, CSV exports, and record
 * actions such as category VAT suggestions, purchase returns, backup restore, card imports, the
 * daily summary, customer portal sync, stock decisions and unsigned UBL saving. Most changes to
 * the business data are written as delegates handed to Commit, and the page or dialog that made
 * them is rebuilt or closed only when Commit returns true. Pages find the picked record through
 * the id in the first cell of the grid's current row and then look it up in data by that id. The
 * portal part keeps its files in one folder per server-and-tenant binding, and a two-minute timer
 * hands them to the server from a background task.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;

/// <summary>The shell's own helpers that pages call: messages, the page toolkit of App.ToolkitPages.cs, saving, grid layouts and navigation.</summary>
partial class App : Form {
    const int START_SCREEN_BUTTON_WIDTH = 230, START_SCREEN_BUTTON_HEIGHT = 64;
    const string OperationAccessDenied = "Bu sayfa için yetkiniz yok. Yöneticinizden yetki isteyin.";
    /// <summary>
    /// Read once when the form is constructed, so it keeps that day for as long as the window lives
    /// and does not follow the clock past midnight.
    /// </summary>
    DateTime today = DateTime.Today;
    readonly Font uiFont = new Font("Segoe UI", 10F);
    /// <summary>
    /// Null until SelectNode first runs; OpenSelectedPage does nothing while it is null.
    /// </summary>
    string selectedRoute;

    // Messages
    void ShowMessage(string text) { MessageBox.Show(this, text, Text); }
    void Say(string text) { MessageBox.Show(this, text); }
    void Notice(string text) { MessageBox.Show(this, text, "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    void Warn(string text) { MessageBox.Show(this, text, "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    void Message(string text) { MessageBox.Show(this, text); }
    void Toast(string text, bool ok) { MessageBox.Show(this, text, Text, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning); }
    /// <summary>
    /// Fail and SetBusinessError both go through ShowOperationProblem with the same last argument,
    /// so they differ only in the title: a fixed title for exceptions, the caller's own title
    /// otherwise.
    /// </summary>
    void Fail(Exception e) { ShowOperationProblem(e.Message, "İşlem tamamlanmadı", false); }
    void SetBusinessError(string title, string text) { ShowOperationProblem(text, title, false); }
    void ShowSelectionNeeded(string text) { MessageBox.Show(this, text, "Seçim gerekli", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    /// <summary>
    /// Plays the system's error sound on its own, with no dialog, so a rejected key press or scan
    /// can be signalled without interrupting the user.
    /// </summary>
    static void SoundReject() { System.Media.SystemSounds.Hand.Play(); }
    /// <summary>
    /// Only builds the text "context tamamlanmadı: message"; showing it is left to the caller.
    /// </summary>
    static string Describe(Exception e, string context) { return context + " tamamlanmadı: " + e.Message; }

    // Amounts
    static string money(decimal value) { return value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")); }
    /// <summary>
    /// Same conversion as money. "N2" in the fixed tr-TR culture groups thousands with dots and
    /// uses a comma for decimals, so 1234.5 becomes 1.234,50 whatever culture the machine runs in.
    /// </summary>
    static string Money(decimal value) { return money(value); }
    /// <summary>
    /// A money input that runs from zero to one billion with two decimals, so a negative amount
    /// can't be entered.
    /// </summary>
    static NumericUpDown Money() { return new NumericUpDown { Width = 200, Minimum = 0, Maximum = 1000000000m, DecimalPlaces = 2, ThousandsSeparator = true }; }

    // The page toolkit of App.ToolkitPages.cs: a brush gives the accent, B(brush) makes the controls.
    Brush Brush() { return new SolidBrush(teal); }
    /// <summary>
    /// The two B overloads are unrelated: B(brush) returns a PageBuilder whose buttons take the
    /// brush's accent, while B(text, action) makes a plain non-default Btn with no accent.
    /// </summary>
    PageBuilder B(Brush brush) { return new PageBuilder(this, brush); }
    Button B(string text, Action action) { return Btn(text, action, false); }
    /// <summary>
    /// Relies on Page(title) placing its title label first, because Controls[0] is the control
    /// recolored with the accent.
    /// </summary>
    FlowLayoutPanel Page(Brush brush, string title) { var p = Page(title); p.Controls[0].ForeColor = Accent(brush); return p; }
    /// <summary>
    /// A white 960×44 bar with the text and a 4-pixel accent strip on its left. The strip is added
    /// after the Fill label; Windows Forms docks the last-added control first, so the strip takes
    /// its edge and the label fills the space beside it.
    /// </summary>
    Control Panel(Brush brush, string text) {
        var panel = new Panel { Width = 960, Height = 44, BackColor = Color.White, Margin = new Padding(6, 4, 6, 10), Padding = new Padding(14, 0, 8, 0) };
        panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ink, Font = new Font("Segoe UI", 10) });
        panel.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 4, BackColor = Accent(brush) });
        return panel;
    }
    /// <summary>
    /// Read-only grids select whole rows, which is what the id lookups through Cells[0] of the
    /// current row expect; editable grids select single cells instead. StyleGrid is applied after
    /// these settings.
    /// </summary>
    DataGridView Grid(Brush brush, bool editable) {
        var g = new BufferedWorkspaceGrid { Width = 980, Height = 300, ReadOnly = !editable, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = editable ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        StyleGrid(g);
        return g;
    }
    /// <summary>
    /// Only a SolidBrush gives its colour; any other brush, and null, falls back to one fixed blue,
    /// so a gradient or texture brush never colours a page.
    /// </summary>
    static Color Accent(Brush brush) { var s = brush as SolidBrush; return s == null ? Color.FromArgb(64, 92, 172) : s.Color; }
    /// <summary>
    /// DropDownList lets the user pick one of the items but never type free text.
    /// </summary>
    static ComboBox Combo() { return new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList }; }
    /// <summary>A labelled choice box on the form (options may come later).</summary>
    ComboBox Combo(FlowLayoutPanel form, string label, string[] options = null) { return Select(form, label, options ?? new string[0]); }
    /// <summary>A list grid without a page brush (the retail pages add their own columns).</summary>
    DataGridView Grid() { return Grid(Brush(), false); }
    /// <summary>
    /// Both fillers list items as "Id | Name" and select the first one when there is any; with no
    /// parties or warehouses the box stays empty with SelectedIndex at -1.
    /// </summary>
    void FillParty(ComboBox box) { box.Items.Clear(); foreach (var x in data.Parties) box.Items.Add(x.Id + " | " + x.Name); if (box.Items.Count > 0) box.SelectedIndex = 0; }
    void FillWarehouse(ComboBox box) { box.Items.Clear(); foreach (var x in data.Warehouses) box.Items.Add(x.Id + " | " + x.Name); if (box.Items.Count > 0) box.SelectedIndex = 0; }

    /// <summary>
    /// Holds the app and one brush; each method makes a fresh control in the page style, and Button
    /// is the only one that uses the brush.
    /// </summary>
    internal sealed class PageBuilder {
        readonly App app; readonly Brush brush;
        public PageBuilder(App app, Brush brush) { this.app = app; this.brush = brush; }
        /// <summary>
        /// Null controls are skipped, so callers can pass optional controls straight in. Every kept
        /// control's margin is overwritten, and the 980-pixel maximum width makes a long row wrap
        /// onto more lines instead of widening the page.
        /// </summary>
        public FlowLayoutPanel Row(params Control[] controls) {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, MaximumSize = new Size(980, 0), Margin = new Padding(0, 4, 0, 4) };
            foreach (var c in controls) if (c != null) { c.Margin = new Padding(5, 6, 5, 6); row.Controls.Add(c); }
            return row;
        }
        public Label Label(string text) { return new Label { Text = text, AutoSize = true, ForeColor = app.ink, Font = new Font("Segoe UI", 10), Margin = new Padding(5, 12, 5, 6) }; }
        public TextBox Box() { return new TextBox { Width = 300, Font = new Font("Segoe UI", 11) }; }
        /// <summary>
        /// The picker starts on today's date, taken when it is created.
        /// </summary>
        public TurkishDateTimePicker Picker() { return new TurkishDateTimePicker { Width = 170, Value = DateTime.Today }; }
        /// <summary>
        /// Goes through app.Btn as a non-default button, then recolours its text with the builder's
        /// accent.
        /// </summary>
        public Button Button(string text, Action action) { var b = app.Btn(text, action, false); b.ForeColor = Accent(brush); return b; }
    }

    // Navigation
    /// <summary>The detailed user guide: the guide file of the installation, else the screen's short help.</summary>
    void Help() { OpenCustomerGuide(tabs == null || tabs.SelectedTab == null ? "Başlangıç" : tabs.SelectedTab.Text); }
    /// <summary>
    /// Rebuilds the selected tab's page; with no tab control or no selected tab it shows the home
    /// page instead.
    /// </summary>
    void RefreshCurrent() {
        if (tabs == null || tabs.SelectedTab == null) { Home(); return; }
        string route = tabs.SelectedTab.Text;
        // A service case's page is no menu route; it is drawn again from its id.
        if (route.StartsWith("Servis / ", StringComparison.Ordinal)) { ServiceDetails(CurrentServiceId()); return; }
        // Drops any view kept in navigationViews for this route before Navigate, so the page is
        // drawn again from the current data.
        navigationViews.Remove(route);
        Navigate(route);
    }
    /// <summary>
    /// Only records the route and moves the highlight; the page itself opens in OpenSelectedPage.
    /// </summary>
    void SelectNode(string route) { selectedRoute = route; UpdateVisualSelection(route); }
    /// <summary>
    /// The "Çalışma masası" node is sent to Home; every other route goes through Navigate.
    /// </summary>
    void OpenSelectedPage() { if (selectedRoute == null) return; if (selectedRoute == "Çalışma masası") Home(); else Navigate(selectedRoute); }
    /// <summary>
    /// Walks the menu tree depth-first and yields only childless nodes whose Tag is a string, the
    /// route; inner nodes and leaves without a string tag are never yielded.
    /// </summary>
    static IEnumerable<TreeNode> MenuLeaves(TreeNode node) {
        if (node.Nodes.Count == 0) { if (node.Tag is string) yield return node; yield break; }
        foreach (TreeNode child in node.Nodes) foreach (var leaf in MenuLeaves(child)) yield return leaf;
    }
    /// <summary>
    /// Owner-draws one tab header: the selected tab gets a white back with a 3-pixel teal
    /// underline, the others a light grey back.
    /// </summary>
    void DrawUnifiedTab(TabControl control, DrawItemEventArgs e) {
        // The event can arrive with an index outside the tab pages, for example while pages are
        // being removed, so such calls draw nothing.
        if (e.Index < 0 || e.Index >= control.TabPages.Count) return;
        bool selected = control.SelectedIndex == e.Index;
        using (var back = new SolidBrush(selected ? Color.White : Color.FromArgb(241, 243, 245))) e.Graphics.FillRectangle(back, e.Bounds);
        if (selected) using (var line = new SolidBrush(teal)) e.Graphics.FillRectangle(line, e.Bounds.Left, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
        // The title is centred both ways and cut with an ellipsis when it is wider than the tab.
        TextRenderer.DrawText(e.Graphics, control.TabPages[e.Index].Text, control.Font, e.Bounds, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    // Grid layouts kept per user in the preferences
    sealed class GridColumnLayout { public string Name; public int DisplayIndex; public int Width; public bool Visible = true; }
    /// <summary>
    /// Stores every column's name, display position, width and visibility under the key; a disposed
    /// grid stores nothing, so the layout saved before stays.
    /// </summary>
    void SaveGridLayout(DataGridView grid, string[] columns, PreferenceStore store, string key) {
        if (grid.IsDisposed) return;
        store.Set(key, grid.Columns.Cast<DataGridViewColumn>().Select(c => new GridColumnLayout { Name = c.Name, DisplayIndex = c.DisplayIndex, Width = c.Width, Visible = c.Visible }).ToList());
    }
    void RestoreGridLayout(DataGridView grid, string[] columns, PreferenceStore store, string key) {
        // A saved layout is ignored unless it has the same number of columns, every saved name
        // still exists in the grid, and at least one column was visible; a grid that gained or
        // lost a column keeps its built-in layout.
        var saved = store.Get<List<GridColumnLayout>>(key);
        // A layout applies only to the same columns; at least one column stays visible.
        if (saved == null || saved.Count != grid.Columns.Count || saved.Any(x => !grid.Columns.Contains(x.Name)) || !saved.Any(x => x.Visible)) return;
        // Columns are placed in ascending DisplayIndex order, because setting one DisplayIndex
        // shifts the others; going from the smallest up lets each column end where it was saved.
        foreach (var x in saved.OrderBy(x => x.DisplayIndex)) {
            var c = grid.Columns[x.Name];
            if (x.DisplayIndex >= 0 && x.DisplayIndex < grid.Columns.Count) c.DisplayIndex = x.DisplayIndex;
            c.Visible = x.Visible;
            // Widths are set only when the grid does not auto-size and the saved width is at least
            // the column's minimum; grids made by Grid(brush, editable) use Fill mode, so their
            // saved widths are stored but never applied.
            if (grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.None && x.Width >= c.MinimumWidth) c.Width = x.Width;
        }
    }
    /// <summary>
    /// Rebuilds the menu with one checkable item per column in display order; columns without
    /// header text get no item. Each toggle changes the column's visibility and then calls capture,
    /// which the caller uses to store the layout.
    /// </summary>
    void FillGridColumnMenu(DataGridView grid, ContextMenuStrip menu, Action capture) {
        menu.Items.Clear();
        foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex)) {
            // A local copy, so each item's handler keeps its own column rather than the loop
            // variable.
            var c = column;
            if (string.IsNullOrEmpty(c.HeaderText)) continue;
            var item = new ToolStripMenuItem(c.HeaderText) { Checked = c.Visible, CheckOnClick = true };
            item.CheckedChanged += (s, e) => {
                // Unchecking the last visible column is refused by ticking the item again. That
                // assignment raises CheckedChanged once more with Checked true, which sets the
                // column visible (it already is) and calls capture.
                if (!item.Checked && grid.Columns.Cast<DataGridViewColumn>().Count(x => x.Visible) <= 1) { item.Checked = true; return; }
                c.Visible = item.Checked; capture();
            };
            menu.Items.Add(item);
        }
    }

    // Category VAT defaults
    void SuggestCategoryVat(TextBox category, NumericUpDown rate, Label status, Button apply, bool existing, bool manual, bool force) {
        // Category names are compared trimmed and lowered in tr-TR, so "İÇECEK" and "içecek"
        // match; an empty name never looks anything up.
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        string name = (category.Text ?? "").Trim();
        var found = name.Length == 0 ? null : data.VatCategoryDefaults.FirstOrDefault(x => (x.Category ?? "").Trim().ToLower(culture) == name.ToLower(culture));
        // No suggestion for the category clears the status for an empty name, otherwise says so,
        // and always disables the apply button.
        if (found == null) { status.Text = name.Length == 0 ? "" : "Bu kategori için KDV önerisi yok."; apply.Enabled = false; return; }
        // A product that already exists, or a rate chosen by hand, keeps its rate until the suggestion is applied on purpose.
        if (force || (!existing && !manual)) {
            // The suggested rate is written only when it fits the box's range; the status line
            // below reports it as applied either way.
            if (found.Rate >= rate.Minimum && found.Rate <= rate.Maximum) rate.Value = found.Rate;
            status.Text = "Kategori önerisi uygulandı: KDV %" + found.Rate.ToString("0.##", culture);
            apply.Enabled = false;
        } else if (rate.Value != found.Rate) {
            // Example: the category suggests 10, the existing product has 20 and force is false,
            // so the rate stays 20, the status names both, and the apply button is enabled to push
            // 10 on purpose.
            status.Text = "Kategori önerisi KDV %" + found.Rate.ToString("0.##", culture) + "; seçilen %" + rate.Value.ToString("0.##", culture) + " korunuyor.";
            apply.Enabled = true;
        } else { status.Text = "Kategori önerisiyle aynı: KDV %" + found.Rate.ToString("0.##", culture); apply.Enabled = false; }
    }
    /// <summary>
    /// The category name is read from the first cell of the current row; when adding, no row is
    /// read.
    /// </summary>
    void EditVatCategoryDefault(DataGridView table, bool adding) {
        string current = adding || table.CurrentRow == null ? null : Convert.ToString(table.CurrentRow.Cells[0].Value);
        if (!adding && current == null) { ShowSelectionNeeded("Düzenlemek istediğiniz kategoriyi seçin."); return; }
        // Null when adding; when editing, the stored row with exactly that name, whose values
        // prefill the form.
        var original = current == null ? null : data.VatCategoryDefaults.FirstOrDefault(x => x.Category == current);
        using (var d = Editor(adding ? "Kategori KDV önerisi ekle" : "Kategori KDV önerisini düzenle")) {
            var f = Flow(d, true);
            var category = Field(f, "Kategori", original == null ? "" : original.Category);
            // When editing, the name can't be changed, so the exact-name lookup at save finds the
            // row being edited.
            category.ReadOnly = !adding;
            f.Controls.Add(L("Önerilen KDV %", 10));
            // Rates run from 0 to 100 with two decimals; a new suggestion starts at 20.
            var rate = new NumericUpDown { Width = 200, Minimum = 0, Maximum = 100, DecimalPlaces = 2, Value = original == null ? 20 : original.Rate };
            f.Controls.Add(rate);
            f.Controls.Add(Btn("Kaydet", delegate {
                string name = category.Text.Trim();
                if (name.Length == 0) { ShowMessage("Kategori adı zorunludur."); return; }
                // Only new names are checked for duplicates, case-insensitively in tr-TR, so an
                // "İçecek" row blocks adding "içecek".
                if (adding && data.VatCategoryDefaults.Any(x => (x.Category ?? "").ToLower(CultureInfo.GetCultureInfo("tr-TR")) == name.ToLower(CultureInfo.GetCultureInfo("tr-TR")))) { ShowMessage("Bu kategori için öneri zaten var; listeden düzenleyin."); return; }
                if (Commit(delegate {
                    // An exact-name match updates the existing row's rate; no match appends a new
                    // row.
                    var row = data.VatCategoryDefaults.FirstOrDefault(x => x.Category == name);
                    if (row == null) data.VatCategoryDefaults.Add(new VatCategoryDefault { Category = name, Rate = rate.Value }); else row.Rate = rate.Value;
                })) { d.Close(); VatCategoryPage(); }
            }, true));
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Removing asks first with No as the default button; the products' own rates are untouched,
    /// only the suggestion row goes.
    /// </summary>
    void RemoveVatCategoryDefault(DataGridView table) {
        if (table.CurrentRow == null) { ShowSelectionNeeded("Kaldırmak istediğiniz kategoriyi seçin."); return; }
        string name = Convert.ToString(table.CurrentRow.Cells[0].Value);
        if (MessageBox.Show(this, name + " kategorisinin KDV önerisi kaldırılsın mı? Ürünlerin oranı değişmez.", "KDV önerisi", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Every row with exactly this name is removed, and the page is rebuilt only when Commit
        // succeeds.
        if (Commit(delegate { data.VatCategoryDefaults.RemoveAll(x => x.Category == name); })) VatCategoryPage();
    }

    // Saving the trial area's data or the signed-in session's
    void Save() { Commit(delegate { }); }
    /// <summary>Commits the change; null when it was kept, else what wasn't kept (the reason was already shown).</summary>
    string Save(Action action, string note) { return Commit(action) ? null : (note ?? "İşlem").TrimEnd('.', ' ') + " kaydedilmedi."; }
    /// <summary>
    /// Returns the action's result when Commit succeeds and default(T) otherwise, such as null for
    /// a reference type or 0 for a number.
    /// </summary>
    T Save<T>(Func<T> action) { T result = default(T); return Commit(delegate { result = action(); }) ? result : default(T); }
}

/// <summary>The fields of the helper scopes that their methods read (closures of pages and dialogs).</summary>
partial class App {
    /// <summary>The body of the page that Clear() opened (App.Forms.cs pages write into it).</summary>
    FlowLayoutPanel f;

    /// <summary>Batch label dialog (CreateBatchLabelsDialog).</summary>
    sealed partial class BatchLabelScope {
        public DataGridView grid; public App owner; public Form dialog; public ProductLabelTemplate t; public ComboBox printer; public TextBox search; public CheckBox changedOnly;
        public List<LabelPriceStamp> stamps; public Dictionary<DataGridViewRow, string> labelIds; public Label summary; public Action update, applyLabelFilter;
    }
    /// <summary>Quick party card: the fields, its dialog and where it was opened from.</summary>
    private sealed partial class QuickPartyScope { public TextBox name, phone; public ComboBox type; public DialogHost host; public PartyEditContext context; }
    private sealed class DialogHost { public Form d; }
    private sealed class PartyEditContext { public App owner; public PartyCard p; public bool stay; }
    /// <summary>Offline queue detail: finds the item card of one queued line.</summary>
    private sealed class QueuedLineMatch { public OfflineQueueScope queueScope; public CartLine line; public bool Matches(ItemCard x) { return x.Id == line.Item; } }
    /// <summary>Local document print: the selected entry with its party and item.</summary>
    private sealed class RecordedDocumentLookup {
        public RecordedDocumentPrint print; public Entry e;
        /// <summary>
        /// Compares the entry's id with the first cell of the print grid's current row, read as a
        /// string on every call.
        /// </summary>
        public bool IsSelectedRow(Entry x) { return x.Id == Convert.ToString(print.g.CurrentRow.Cells[0].Value); }
        public bool IsParty(PartyCard x) { return x.Id == e.Party; }
        public bool IsItem(ItemCard x) { return x.Id == e.Item; }
    }
    private sealed partial class SaleNavigationWatch { public TabPage page; }

    /// <summary>The row of the list that the grid's selected line (its first cell, the id) names; null and a hint when none is selected.</summary>
    ItemCard selected(DataGridView g, List<ItemCard> list, string what) { string id = SelectedId(g, what); return id == null ? null : list.FirstOrDefault(x => x.Id == id); }
    /// <summary>
    /// Null both when nothing is selected, which also shows the hint, and when the id is not in the
    /// list, which shows nothing.
    /// </summary>
    Entry selected(DataGridView g, List<Entry> list, string what) { string id = SelectedId(g, what); return id == null ? null : list.FirstOrDefault(x => x.Id == id); }
    string SelectedId(DataGridView g, string what) {
        // A current row with a negative index counts as no selection, like a missing one.
        if (g.CurrentRow == null || g.CurrentRow.Index < 0) { ShowSelectionNeeded("Listeden bir " + what + " seçin."); return null; }
        return Convert.ToString(g.CurrentRow.Cells[0].Value);
    }

    // CSV exports: the user picks where; the file is written whole or not at all.
    string AskCsvFile(string name) {
        // The dialog asks before overwriting an existing file; cancelling returns null, which
        // every caller treats as "write nothing".
        using (var d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = name, OverwritePrompt = true })
            return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
    }
    void Export(string name, string content) {
        string file = AskCsvFile(name); if (file == null) return;
        // Write failures are caught here and shown with their message; success shows the chosen
        // path.
        try { SafeCsv.Write(file, content); MessageBox.Show(this, "CSV kaydedildi: " + file); } catch (Exception ex) { MessageBox.Show(this, "CSV yazılamadı: " + ex.Message); }
    }
    /// <summary>
    /// Exports the grid through GridCsv with the same dialog and error handling as above.
    /// </summary>
    void Export(string name, DataGridView grid) { Export(name, GridCsv(grid)); }
    /// <summary>Writes the rows under the headers; the number of rows written (0 when none).</summary>
    int Export(string name, string[] headers, IEnumerable<IEnumerable<object>> rows) {
        string file = AskCsvFile(name); if (file == null) return 0;
        // Cells are converted in tr-TR, so 1.5m is written as "1,5". Unlike the string overloads,
        // write errors are not caught here and reach the caller; the count is of rows, headers
        // excluded.
        var list = rows.Select(r => r.Select(c => Convert.ToString(c, CultureInfo.GetCultureInfo("tr-TR"))).ToArray()).ToList();
        SafeCsv.Write(file, CSV.Write(headers, list));
        return list.Count;
    }
    /// <summary>
    /// Headers come last as params so that callers can list them inline after the rows.
    /// </summary>
    void export(string name, IEnumerable<string[]> rows, params string[] headers) { Export(name, CSV.Write(headers, rows)); }
    /// <summary>Writes the prepared CSV text; title names what was written.</summary>
    void CsvFile(string name, string content, string title = null) {
        // Like Export(name, content), except that the success message names what was written
        // through title, defaulting to "CSV".
        string file = AskCsvFile(name); if (file == null) return;
        try { SafeCsv.Write(file, content); MessageBox.Show(this, (title ?? "CSV") + " kaydedildi: " + file); } catch (Exception ex) { MessageBox.Show(this, "CSV yazılamadı: " + ex.Message); }
    }
    /// <summary>One line of text that is safe in a ';' separated line and in a status label: line breaks and tabs become spaces, ';' a comma, '"' an apostrophe.</summary>
    static string Clean(object value) {
        // Example: "a;b\r\n\"c\"" becomes "a,b 'c'". The split drops empty parts, so a "\r\n" pair
        // gives a single space, and the ends are trimmed.
        var text = Convert.ToString(value, CultureInfo.GetCultureInfo("tr-TR")) ?? "";
        return string.Join(" ", text.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Replace(';', ',').Replace('"', '\'').Trim();
    }
}

/// <summary>List and record helpers that pages call.</summary>
partial class App {
    // T: a text box, or the key chosen in a box / the id of the selected grid row.
    TextBox T(string text = "") { return Input(text); }
    string T(ComboBox box) { return Key(box); }
    /// <summary>
    /// Unlike SelectedId, returns null without any hint when the grid has no current row.
    /// </summary>
    string T(DataGridView grid) { return grid.CurrentRow == null ? null : Convert.ToString(grid.CurrentRow.Cells[0].Value); }

    /// <summary>One comma-separated CSV cell: the prefix and the value (numbers invariant).</summary>
    static string Row(string prefix, object value) { return CSV.Cell((prefix ?? "") + Convert.ToString(value, CultureInfo.InvariantCulture), ","); }
    /// <summary>
    /// Row uses the builder only for layout, so the default brush from Brush() makes no visible
    /// difference here.
    /// </summary>
    FlowLayoutPanel Row(params Control[] controls) { return new PageBuilder(this, Brush()).Row(controls); }

    /// <summary>Fills the grid from rows: an object[] row as it is, any other record by its public fields and properties in order.</summary>
    static void Rows<T>(DataGridView grid, IEnumerable<T> rows) {
        // The grid is cleared first, so an empty sequence leaves it empty.
        grid.Rows.Clear();
        foreach (var r in rows) {
            var cells = r as object[];
            if (cells == null) {
                var type = r.GetType();
                // A record that is not an object[] gives its public fields first, then its public
                // non-indexed properties, each read from the row object.
                cells = type.GetFields().Select(x => x.GetValue(r)).Concat(type.GetProperties().Where(x => x.GetIndexParameters().Length == 0).Select(x => x.GetValue(r, null))).ToArray();
            }
            // Values beyond the grid's column count are dropped; a shorter row leaves its last
            // cells empty.
            grid.Rows.Add(cells.Take(grid.Columns.Count).ToArray());
        }
    }
    /// <summary>The rows that a server "list" answer carries (JSON in Export), each as column → value.</summary>
    static List<Dictionary<string, object>> Rows(ApiResponse response, string module) {
        // A missing answer or a blank Export gives an empty list rather than null, and so does a
        // JSON null.
        if (response == null || string.IsNullOrWhiteSpace(response.Export)) return new List<Dictionary<string, object>>();
        return WireJson.Decode<List<Dictionary<string, object>>>(response.Export) ?? new List<Dictionary<string, object>>();
    }
    /// <summary>A page section: the list, then under the title its history.</summary>
    Control History(string title, DataGridView list, DataGridView history) {
        // A top-down, non-wrapping box that sizes to its content, so the list, the title and the
        // history stay stacked in that order.
        var box = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 8, 0, 8) };
        box.Controls.Add(list); box.Controls.Add(L(title, 13)); box.Controls.Add(history);
        return box;
    }
    /// <summary>Shows which records one operation touched.</summary>
    void History(string title, string operation, string done, IEnumerable<string> ids) {
        using (var d = Editor(title)) {
            var f = Flow(d, true);
            var g = Table(new[] { "Kayıt", "İşlem", "Tamamlandı" }, 300);
            // One row per id, each carrying the same operation and completion text.
            foreach (var id in ids) g.Rows.Add(id, operation, done);
            f.Controls.Add(g); f.Controls.Add(Btn("Kapat", d.Close, true));
            d.ShowDialog(this);
        }
    }
    /// <summary>Fills the grid; the numeric columns align right, and a totals row follows when totals are given.</summary>
    void Fill(DataGridView grid, string[][] rows, decimal[] totals, int[] numeric) {
        grid.Rows.Clear();
        // Numeric column indexes outside the grid are skipped when aligning.
        foreach (int c in numeric) if (c >= 0 && c < grid.Columns.Count) grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (var r in rows) grid.Rows.Add(r);
        // No totals, or a grid without columns, means no totals row.
        if (totals.Length == 0 || grid.Columns.Count == 0) return;
        var cells = new object[grid.Columns.Count]; cells[0] = "Toplam";
        // totals[i] goes under column numeric[i]. Example: numeric {3, 5} and totals {10, 2.5} put
        // 10 and 2.5 in "N2" format of the current culture into columns 3 and 5, with "Toplam" in
        // the first cell.
        for (int i = 0; i < totals.Length && i < numeric.Length; i++) if (numeric[i] < cells.Length) cells[numeric[i]] = totals[i].ToString("N2");
        grid.Rows.Add(cells);
    }
    /// <summary>The price shown: never below zero, in kuruş.</summary>
    static decimal Min(decimal price) { return Math.Max(0m, Math.Round(price, 2, MidpointRounding.AwayFromZero)); }
    /// <summary>The price of one condition; a condition without its own price shows 0.</summary>
    static decimal StatePrice(string state, decimal price) { return price > 0 ? price : 0m; }
    /// <summary>Opens the product card of the row selected in the current page's list.</summary>
    void Edit() {
        // Takes the first DataGridView found depth-first in the selected tab, so on a page with
        // several grids it is the earliest one in control order.
        var grid = tabs == null || tabs.SelectedTab == null ? null : AllControls(tabs.SelectedTab).OfType<DataGridView>().FirstOrDefault();
        var item = grid == null ? null : selected(grid, data.Items, "ürün");
        if (item != null) ItemEditor(item, false);
    }
    /// <summary>
    /// Yields each control before its children, all the way down the tree.
    /// </summary>
    static IEnumerable<Control> AllControls(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var x in AllControls(c)) yield return x; } }
    /// <summary>Cancels the selected income / expense record.</summary>
    void RemoveOther(DataGridView grid) {
        string id = T(grid);
        if (id == null) { ShowSelectionNeeded("İptal etmek istediğiniz gelir / gider kaydını seçin."); return; }
        if (MessageBox.Show(this, id + " kaydı iptal edilsin mi?", "Gelir / gider", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // When no record has the id, the committed action throws "Kayıt bulunamadı."; the income
        // and expense page is rebuilt only when Commit succeeds.
        if (Commit(delegate { if (data.OtherFinanceTransactions.RemoveAll(x => x.Id == id) == 0) throw new InvalidOperationException("Kayıt bulunamadı."); })) IncomeExpense();
    }

    // Entries
    string ItemsText(Entry x) {
        // Stock moves linked to the entry take precedence: each becomes "name × qty" joined with
        // commas, with up to three decimals.
        var moves = data.StockMoves.Where(m => m.Entry == x.Id).ToList();
        if (moves.Count > 0) return string.Join(", ", moves.Select(m => data.ItemName(m.Item) + " × " + m.Qty.ToString("0.###")));
        // Without moves, the entry's own item is used, adding "× qty" only when the quantity is
        // not zero; no item gives "".
        return string.IsNullOrEmpty(x.Item) ? "" : data.ItemName(x.Item) + (x.Qty != 0 ? " × " + x.Qty.ToString("0.###") : "");
    }
    string Detail(Entry x) {
        var b = new System.Text.StringBuilder();
        // The first three lines always appear; the lines after them are added only when their
        // field has a value.
        b.AppendLine("Kayıt: " + x.Id).AppendLine("Tarih: " + x.Date.ToString("dd.MM.yyyy HH:mm")).AppendLine("Tür: " + x.Type);
        if (!string.IsNullOrEmpty(x.Party)) b.AppendLine("Cari: " + data.PartyName(x.Party));
        string items = ItemsText(x); if (items.Length > 0) b.AppendLine("Ürün: " + items);
        if (!string.IsNullOrEmpty(x.From) || !string.IsNullOrEmpty(x.To)) b.AppendLine("Çıkış / giriş: " + (x.From ?? "—") + " → " + (x.To ?? "—"));
        b.AppendLine("Tutar: " + x.Amount.ToString("N2") + " ₺");
        // The net and VAT line is shown only for a non-zero VAT amount.
        if (x.VatAmount != 0) b.AppendLine("Matrah / KDV: " + x.NetAmount.ToString("N2") + " / " + x.VatAmount.ToString("N2"));
        if (!string.IsNullOrEmpty(x.DocumentNo)) b.AppendLine("Belge no: " + x.DocumentNo);
        if (!string.IsNullOrEmpty(x.Note)) b.AppendLine("Açıklama: " + x.Note);
        b.Append("Durum: " + (x.Cancelled ? "İptal" : "Kayıtlı"));
        return b.ToString();
    }
    /// <summary>
    /// The history is keyed by data.DocumentKey of the entry rather than its id.
    /// </summary>
    void TransactionHistory(Entry x) { ShowDocumentHistory(data.DocumentKey(x)); }
    /// <summary>
    /// A failed Commit becomes an InvalidOperationException naming the entry, so the caller's
    /// handler reports it. On success the current tab is redrawn by its title.
    /// </summary>
    void CancelEntry(Entry x) { if (!Commit(delegate { data.Cancel(x.Id); })) throw new InvalidOperationException(x.Id + " iptal edilmedi."); Navigate(tabs.SelectedTab.Text); }
    /// <summary>
    /// Empty text for a missing product or a product without a unit.
    /// </summary>
    string ProductQuantityUnit(Product p) { return p == null ? "" : (p.Unit ?? ""); }
    /// <summary>The register that records a sale: this computer.</summary>
    string CurrentSaleCode { get { return Environment.MachineName; } }
    /// <summary>A movement of the signed-in session: recorded through the server like every commit.</summary>
    string NetMove(Form owner, BusinessClient client, string type, DateTime date, decimal qty, string party, string item, string from, string to, decimal amount, string note, string money) {
        // Without a signed-in client this throws before anything is recorded.
        if (client == null) throw new InvalidOperationException("Sunucu oturumu yok.");
        string result = null;
        // The reference comes from BusinessData.Reference for the type and date; the id that
        // data.Add returns inside Commit is what this method returns.
        if (!Commit(delegate { result = data.Add(type, BusinessData.Reference(type, date), type, date, party, item, from, to, "", "", "", qty, 0m, amount, 0m, null, null, note, money, "", ""); }))
            throw new InvalidOperationException(type + " kaydedilmedi.");
        return result;
    }
    /// <summary>Shrinks the bulk campaign grid of the current page to its rows.</summary>
    void compactationGrid() {
        // Works only when the selected tab's Tag is a bulk campaign page state that holds a grid;
        // otherwise it returns without change.
        var state = tabs == null || tabs.SelectedTab == null ? null : tabs.SelectedTab.Tag as BulkCampaignPageState;
        if (state == null || state.Grid == null) return;
        var g = state.Grid;
        // The height never grows and never drops below 80. Example: headers 30 and three visible
        // rows of 22 give 30 + 66 + 4 = 100, so a 300-high grid shrinks to 100; one row gives 56,
        // raised to 80.
        g.Height = Math.Max(80, Math.Min(g.Height, g.ColumnHeadersHeight + g.Rows.GetRowsHeight(DataGridViewElementStates.Visible) + 4));
    }

    // Purchase returns (the scopes in App.PageScopes.cs hold their state)
    static decimal PurchaseReturned(BusinessData d, string purchase) { return d.Entries.Where(x => !x.Cancelled && x.Type == "Alış iadesi" && x.ReturnOf == purchase).Sum(x => x.Qty); }
    void PurchaseReturnList() {
        var p = Page("Alış iadeleri"); p.Controls.Add(L("", 12));
        var list = new PurchaseReturnListContext { app = this, g = Table(new[] { "Kimlik", "Tarih", "Tedarikçi", "Ürün", "Depo", "Alınan", "İade edilebilir", "Tutar" }, 300), history = Table(new[] { "Kimlik", "Tarih", "Tür", "Alış", "Miktar", "Tutar", "Durum" }, 220) };
        // Only non-cancelled purchases are listed, newest first; a purchase whose party, item or
        // warehouse card is missing shows the raw id or blank instead.
        foreach (var e in data.Entries.Where(x => !x.Cancelled && x.Type == "Alış").OrderByDescending(x => x.Date)) {
            var look = new ReturnLookupContext { list = list, source = e };
            var party = data.Parties.FirstOrDefault(look.IsParty); var item = data.Items.FirstOrDefault(look.IsItem); var depot = data.Warehouses.FirstOrDefault(look.IsWarehouse);
            // The returnable amount is the bought quantity less all non-cancelled returns of it.
            // Example: bought 10, returns of 3 and 2, so 5 remains.
            list.g.Rows.Add(e.Id, e.Date.ToString("dd.MM.yyyy"), party == null ? "" : party.Name, item == null ? e.Item : item.Name, depot == null ? e.To : depot.Name, e.Qty.ToString("0.###"), (e.Qty - PurchaseReturned(data, e.Id)).ToString("0.###"), e.Amount.ToString("N2"));
        }
        // The history lists cancelled records too, marked in the last column, and leaves the
        // quantity empty for zero-quantity rows such as refunds.
        foreach (var e in data.Entries.Where(x => x.Type == "Alış iadesi" || x.Type == "Tedarikçi iade tahsilatı").OrderByDescending(x => x.Date))
            list.history.Rows.Add(e.Id, e.Date.ToString("dd.MM.yyyy"), e.Type, e.ReturnOf, e.Qty == 0 ? "" : e.Qty.ToString("0.###"), e.Amount.ToString("N2"), e.Cancelled ? "İptal" : "Kayıtlı");
        p.Controls.Add(list.g);
        p.Controls.Add(Row(Btn("Seçili alıştan iade oluştur", list.Edit, true), Btn("CSV dışa aktar", list.Export, false)));
        p.Controls.Add(L("İadeler ve tedarikçi tahsilatları", 13)); p.Controls.Add(list.history);
        p.Controls.Add(Row(Btn("Seçili iade için tahsilat", list.EditRefund, false), Btn("Seçili kaydı iptal et", list.Cancel, false)));
    }
    void PurchaseReturnEditor(string id) {
        var source = new ReturnSourceContext { app = this, id = id };
        // First throws when the id or its item card is unknown, before any dialog is created.
        source.source = data.Entries.First(source.IsEntry);
        var item = data.Items.First(source.IsItem);
        decimal remaining = source.source.Qty - PurchaseReturned(data, id);
        // A fully returned purchase shows a message and opens no dialog.
        if (remaining <= 0) { MessageBox.Show(this, "Bu alışın tamamı iade edilmiş."); return; }
        var dialog = new ReturnDialogContext { d = Editor("Alış iadesi") };
        using (dialog.d) {
            var f = Flow(dialog.d, true);
            f.Controls.Add(L(item.Name, 18));
            var depot = data.Warehouses.FirstOrDefault(source.IsWarehouse);
            f.Controls.Add(L("Depo: " + (depot == null ? source.source.To : depot.Name) + " · iade edilebilir " + remaining.ToString("0.###") + " " + (item.Unit ?? "Adet"), 10));
            // The quantity box runs from 0 up to the remaining amount and starts there, so a
            // return can't exceed what is left.
            var editor = new ReturnEditorContext { dialog = dialog, source = source, qty = Number(f, "İade miktarı", remaining, 0, remaining) };
            // QuantityRules then adjusts the box for the item's unit.
            QuantityRules.Configure(editor.qty, item.Unit);
            editor.trace = Trace(f);
            editor.note = Field(f, "İade açıklaması", "");
            f.Controls.Add(Btn("İadeyi kaydet", editor.Save, true));
            dialog.d.ShowDialog(this);
        }
    }
    void SupplierRefundEditor(string id) {
        var target = new RefundTarget { app = this, id = id };
        var dialog = new RefundDialogContext { d = Editor("Tedarikçiden iade tahsilatı") };
        using (dialog.d) {
            var f = Flow(dialog.d, true);
            var ret = data.Entries.FirstOrDefault(x => x.Id == id);
            f.Controls.Add(L("İade: " + id + (ret == null ? "" : " · " + ret.Date.ToString("dd.MM.yyyy")), 12));
            // The amount starts at 0 and runs to one billion; the cash or bank list holds the
            // finance options for collections.
            var editor = new RefundEditorContext { dialog = dialog, target = target, money = Select(f, "Tahsil edilen kasa / banka", FinanceOptions("Tahsilat")), amount = Number(f, "Tahsil edilen tutar (₺)", 0, 0, 1000000000), note = Field(f, "Açıklama", "") };
            f.Controls.Add(Btn("Tahsilatı kaydet", editor.Save, true));
            dialog.d.ShowDialog(this);
        }
    }

    /// <summary>Trial area: restores a backup file after the restore review; the file is checked before anything changes.</summary>
    void RestoreBackup() {
        using (var open = new OpenFileDialog { Filter = "JSON yedek|*.json" }) {
            if (open.ShowDialog(this) != DialogResult.OK) return;
            try {
                // An unreadable or invalid file throws here, before anything is changed, and the
                // error is shown by the catch below.
                var imported = BusinessData.Load(open.FileName);
                var review = ConfirmRestore(imported, Path.GetFileName(open.FileName), File.GetLastWriteTimeUtc(open.FileName));
                // A null review means the user backed out of the restore review; nothing changes.
                if (review == null) return;
                // A clone of the reviewed candidate replaces the data, is saved to the data file,
                // and only then are the business, the items and the workspace state brought in
                // line with it.
                data = WireJson.Clone(review.Candidate); data.Save(dataFile); business = data.Business; SyncItems(); AcceptWorkspaceChanges();
                MessageBox.Show(this, "Yedek geri yüklendi.");
                Home();
            } catch (Exception ex) { ShowOperationProblem(ex.Message, "Yedek geri yüklenmedi", false); }
        }
    }
}

partial class App {
    partial class Cari { public bool Like(string query) { return PrefixSearch.Matches(Code + " " + Name + " " + Type + " " + Group, query); } }
}

/// <summary>Import and business definitions (İşletme ve hesap tanımları, Excel / CSV aktarım).</summary>
partial class App {
    /// <summary>Importing cards and changing the business definitions are the manager's.</summary>
    bool CanImportData() { return CurrentTradeRole == "Yönetici"; }
    bool CanCloseData() { return CurrentTradeRole == "Yönetici"; }
    void DataWriteDenied() { ShowMessage("Bu işlem için yönetici yetkisi gerekir."); }
    /// <summary>
    /// The confirmation and the rebuilt definitions page follow only a successful Commit.
    /// </summary>
    void DefinitionSet(Action change, string done) { if (Commit(change)) { ShowMessage(done); DefinitionsPage(); } }
    bool SaveAccounts(ImportTable table, bool reviewed, Action done) { return SaveImport(table, false, reviewed, done); }
    bool SaveInventoryProducts(ImportTable table, bool reviewed, Action done) { return SaveImport(table, true, reviewed, done); }
    /// <summary>The cards of the table after the review (unless already reviewed), committed as one change.</summary>
    bool SaveImport(ImportTable table, bool products, bool reviewed, Action done) {
        // The culture chosen for the table decides how its numbers and dates are read: en-US when
        // the table is marked American, tr-TR otherwise.
        var map = DispatchTable.Map(table, products);
        var culture = CultureInfo.GetCultureInfo(table.American ? "en-US" : "tr-TR");
        // An already reviewed table is prepared directly without a dialog; otherwise ConfirmImport
        // shows the review, and a null result means it was cancelled.
        ImportReview review = reviewed ? ImportReview.Prepare(data, table, map, products, culture, CurrentTradeRole) : ConfirmImport(table, map, products, culture);
        // The whole import is one change: the data is swapped for a clone of the candidate inside
        // a single Commit, so either all cards are added or none.
        if (review == null || !Commit(delegate { data = WireJson.Clone(review.Candidate); })) return false;
        // done runs before the count message, so the caller's page is refreshed before the user
        // sees the result.
        SyncItems(); done(); ShowMessage(review.Count + " kart eklendi.");
        return true;
    }
}

/// <summary>The daily summary of the home page and its report.</summary>
partial class App {
    /// <summary>Net sales, cash share, card share and the cash boxes' balance on the four cards; dots while the amounts are hidden.</summary>
    void ApplyDashboardMetrics(DashboardMetric[] metrics, DailyOverview o, bool visible) {
        var r = o.Report;
        // The order of values must match the cards: net sales, cash, card, then cash balance;
        // cards past the fourth, and values past the last card, are left alone.
        decimal[] values = { r.NetSales, r.CashSales, r.CardSales, r.CashBalance };
        for (int i = 0; i < metrics.Length && i < values.Length; i++) {
            metrics[i].Text = visible ? values[i].ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " ₺" : "••••";
            // Screen readers hear "tutar gizli" instead of the dots while the amounts are hidden.
            metrics[i].AccessibleName = metrics[i].Caption + ": " + (visible ? metrics[i].Text : "tutar gizli");
            metrics[i].Invalidate();
        }
    }
    /// <summary>
    /// The null kind makes DocumentWindow print through the "A4 belge" printer.
    /// </summary>
    void PrintDailyOverview(DateTime day) { DocumentWindow(DailyOverview.TurkishReport(DailyOverview.Build(data, day)), null); }
    void SaveDailyOverview(DateTime day) {
        // The suggested file name carries the day as yyyyMMdd, so one report file per day.
        using (var d = new SaveFileDialog { Filter = "Günlük rapor|*.txt", FileName = "Gunluk-Rapor-" + day.ToString("yyyyMMdd") + ".txt" })
            if (d.ShowDialog(this) == DialogResult.OK) {
                // Written as UTF-8 with a byte-order mark; write errors are shown rather than
                // thrown.
                try { File.WriteAllText(d.FileName, DailyOverview.TurkishReport(DailyOverview.Build(data, day)), new System.Text.UTF8Encoding(true)); ShowMessage("Günlük rapor kaydedildi."); }
                catch (Exception ex) { ShowMessage("Rapor kaydedilemedi: " + ex.Message); }
            }
    }
}

/// <summary>
/// The independent customer portal of a signed-in business (ConfigureCustomerPortal): its settings
/// and the portal key kept on this computer, protected for the Windows user, and the quiet sync
/// every two minutes that hands them to the business server.
/// </summary>
partial class App {
    /// <summary>
    /// One serializer is shared by all the portal's settings, secrets and state files, and by the
    /// background pulse.
    /// </summary>
    static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
    /// <summary>
    /// These bytes are mixed into the DPAPI protection of the secrets file; changing them makes
    /// every secrets file already written unreadable.
    /// </summary>
    static readonly byte[] portalEntropy = System.Text.Encoding.UTF8.GetBytes("SysaNix.CustomerPortal.v1");
    /// <summary>The portal key kept from an earlier proven set-up, and the server (binding) it belongs to.</summary>
    string portalKept = "", portalKeptOwner = "";
    /// <summary>
    /// The outcome of the last background sync, written by the pulse and left for the UI thread.
    /// </summary>
    string scheduledPortalMessage;
    System.Windows.Forms.Timer portalPulseTimer;
    /// <summary>
    /// The timer is created lazily and only when a server session exists. Each tick, every 120000
    /// ms (two minutes), starts CustomerPortalPulse on a background task, so the UI thread doesn't
    /// wait on the server call.
    /// </summary>
    System.Windows.Forms.Timer portalTimer {
        get {
            if (portalPulseTimer == null && remote != null) {
                portalPulseTimer = new System.Windows.Forms.Timer { Interval = 120000 };
                portalPulseTimer.Tick += delegate { System.Threading.Tasks.Task.Factory.StartNew(CustomerPortalPulse); };
            }
            return portalPulseTimer;
        }
    }
    /// <summary>
    /// Each binding gets its own folder named by HashPreference of it, so settings of two servers,
    /// tenants or trial files never mix.
    /// </summary>
    string PortalFolder() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Client012", "Portal", HashPreference(CustomerBinding())); }
    /// <summary>Which server and tenant the portal set-up belongs to.</summary>
    string CustomerBinding() { return remote == null ? "demo|" + Path.GetFullPath(dataFile) : remote.Profile.Fingerprint + "|" + remote.Profile.Tenant; }
    /// <summary>Why the portal can't be set up now, or null: it needs a signed-in manager and a licence that is in use.</summary>
    string CustomerLicenseGate() {
        // Checked in order: a session, then the manager role, then a licence that can be used; the
        // first failed check gives the message.
        if (remote == null) return "Portal ayarı yalnız sunucuya bağlı oturumda yapılır.";
        if (remote.Role != "Yönetici") return "Portal ayarını yalnız yönetici yapabilir.";
        var license = remote.License;
        if (license == null || !license.CanUse) return "Lisans portal kullanımına izin vermiyor.";
        return null;
    }
    /// <summary>
    /// Records the current binding together with the current UTC time in round-trip format.
    /// </summary>
    void PortalPasswordProven() { portalKeptOwner = CustomerBinding(); portalKept = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
    /// <summary>
    /// A missing state file reads as an empty JSON object.
    /// </summary>
    string LoadStateText() { string file = Path.Combine(PortalFolder(), "durum.json"); return File.Exists(file) ? File.ReadAllText(file) : "{}"; }
    void SaveStateText(string text) { WritePortalFile("durum.json", System.Text.Encoding.UTF8.GetBytes(text)); }
    static Dictionary<string, object> RootDictionary(string json) {
        // Text that is blank or not a JSON object gives an empty dictionary; the result always has
        // a portalInstallationId key, null when it was absent.
        var root = string.IsNullOrWhiteSpace(json) ? null : Serializer.DeserializeObject(json) as Dictionary<string, object>;
        var result = root ?? new Dictionary<string, object>();
        if (!result.ContainsKey("portalInstallationId")) result["portalInstallationId"] = null;
        return result;
    }
    /// <summary>
    /// "N" format gives the GUID as 32 hex digits without hyphens.
    /// </summary>
    static string NewInstallationId() { return "portal-" + Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// The secrets are serialized, then protected with DPAPI for the current Windows user and the
    /// fixed entropy; only that user on this machine can read them back.
    /// </summary>
    void SaveCustomerSecrets(Dictionary<string, object> secrets) { WritePortalFile("gizli.bin", ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Serializer.Serialize(secrets)), portalEntropy, DataProtectionScope.CurrentUser)); }
    void SaveCustomerSettings(Dictionary<string, object> settings) { WritePortalFile("ayarlar.json", System.Text.Encoding.UTF8.GetBytes(Serializer.Serialize(settings))); }
    Dictionary<string, object> LoadCustomerSecrets() {
        string file = Path.Combine(PortalFolder(), "gizli.bin");
        // Null when no secrets file exists; a file protected for another user or with other
        // entropy makes Unprotect throw.
        return File.Exists(file) ? RootDictionary(System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), portalEntropy, DataProtectionScope.CurrentUser))) : null;
    }
    void WritePortalFile(string name, byte[] bytes) {
        string folder = PortalFolder(); Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name), tmp = path + ".tmp";
        // The bytes go to a .tmp file first and then replace or become the real file, so a failed
        // write leaves the earlier file intact; the finally removes any .tmp left behind.
        try { File.WriteAllBytes(tmp, bytes); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>A backup before a set-up change: the server's verified backup when signed in, else a copy of the trial file.</summary>
    void BackupNow(string reason) {
        // Signed in, the server makes the backup and this method returns at once; nothing is
        // copied locally.
        if (remote != null) { remote.Require(new ApiRequest { Op = "auto-backup-now", Name = reason }); return; }
        string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "Yedekler"); Directory.CreateDirectory(folder);
        // The data is saved first so that the copy holds the current state. The name is the reason
        // plus a timestamp to the second, and because overwriting is off, a second backup with the
        // same reason in the same second throws.
        data.Save(dataFile); File.Copy(dataFile, Path.Combine(folder, reason + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"), false);
    }
    /// <summary>One quiet sync: hands the kept portal address and key to the business server; the outcome waits in scheduledPortalMessage.</summary>
    void CustomerPortalPulse() {
        string message;
        try {
            // The session is read once into a local, so a sign-out during the sync doesn't change
            // the client used.
            var client = remote; if (client == null) return;
            string settingsFile = Path.Combine(PortalFolder(), "ayarlar.json");
            if (!File.Exists(settingsFile)) return;
            var settings = RootDictionary(File.ReadAllText(settingsFile)); var secrets = LoadCustomerSecrets();
            // The sync quietly does nothing, without setting any message, unless secrets exist,
            // the portal is enabled as "1", and the saved binding is the current one.
            if (secrets == null || Convert.ToString(settings.ContainsKey("enabled") ? settings["enabled"] : null) != "1" || Convert.ToString(settings.ContainsKey("binding") ? settings["binding"] : null) != CustomerBinding()) return;
            // Reading "portalPassword", "customerKey" or "url" throws when the key is missing;
            // that error is caught and becomes the failure message.
            client.Require(new ApiRequest { Op = "portal-configure", Password = Convert.ToString(secrets["portalPassword"]), MfaCode = Convert.ToString(secrets.ContainsKey("portalMfa") ? secrets["portalMfa"] : ""), Portal = new PortalCommand { Url = Convert.ToString(settings["url"]), ApiKey = Convert.ToString(secrets["customerKey"]) } });
            message = "Portal eşitlendi: " + DateTime.Now.ToString("HH:mm");
        } catch (Exception ex) { message = "Portal eşitlenemedi: " + ex.Message; }
        scheduledPortalMessage = message;
        // The notification is marshalled to the UI thread, and only when the form has a window
        // handle to invoke on.
        if (IsHandleCreated) BeginInvoke(new Action(NotifyDailySummaryChanged));
    }
}

/// <summary>The manager's stock decision of the product list (Stok miktarını güncelle).</summary>
partial class App {
    /// <summary>Asks the manager to type the password again; empty when the dialog is left.</summary>
    string AdminRootPassword {
        // Each read of this property opens the dialog again; value stays empty unless the confirm
        // button was pressed.
        get {
            using (var d = Editor("Yönetici onayı")) {
                var f = Flow(d, true);
                var box = Field(f, "Stok kararı için yönetici parolanız", ""); box.UseSystemPasswordChar = true;
                string value = "";
                f.Controls.Add(Btn("Onayla", () => { value = box.Text; d.Close(); }, true));
                d.ShowDialog(this);
                return value;
            }
        }
    }
    /// <summary>
    /// Without a server session a fixed device name is used for hashing the empty password.
    /// </summary>
    string StockDecisionDevice { get { return remote == null ? "yerel-stok-karari" : remote.DeviceId; } }
    /// <summary>Applies the decision (pw, stockItem, stockCounted, stockReason) as a stock count with an audit record.</summary>
    void BranchInventoryDecision(string action) {
        // Parses "key=value&key=value" text: each pair is split at the first '=', pairs without
        // one are dropped, values are URL-unescaped, and a repeated key throws.
        var q = action.Split('&').Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x[1]));
        string pw, id, countedText, reason;
        // The decision is refused when "pw" is absent or equals the hash of an empty password for
        // this device.
        if (!q.TryGetValue("pw", out pw) || pw == DevicePassword.HashPassword("", StockDecisionDevice)) throw new UnauthorizedAccessException("Yönetici parolası girilmeden stok değiştirilmez.");
        if (!q.TryGetValue("stockItem", out id) || !q.TryGetValue("stockCounted", out countedText) || !q.TryGetValue("stockReason", out reason)) throw new ArgumentException("Stok kararı eksik.");
        var item = data.Items.FirstOrDefault(x => x.Id == id);
        if (item == null) throw new ArgumentException("Ürün kartı bulunamadı: " + id);
        // The count is read in invariant culture, so "12.5" is twelve and a half; a comma text
        // such as "12,5" does not parse that way.
        decimal counted = decimal.Parse(countedText, NumberStyles.Number, CultureInfo.InvariantCulture);
        string depot = BusinessData.MainDepot;
        // The main depot is used unless the session's branch has a warehouse, in which case the
        // first such warehouse is counted.
        if (remote != null) { var w = remote.Warehouses().FirstOrDefault(y => y.Branch == remote.BranchId); if (w != null) depot = w.Id; }
        decimal before = data.Stock(id, depot);
        // A count equal to the current stock throws, so no empty count or audit row is written.
        if (before == counted) throw new InvalidOperationException("Sayılan miktar sistem miktarıyla aynı; kayıt oluşturulmadı.");
        data.CountStock(id, depot, counted, reason, null);
        // The audit row keeps the before and after amounts in invariant culture and names the
        // manager from the session, or "Yönetici" without one.
        data.RecordChange("Stok kararı", item.Name, before.ToString(CultureInfo.InvariantCulture), counted.ToString(CultureInfo.InvariantCulture), DateTime.Now, remote == null ? "Yönetici" : remote.Name, reason, "Yönetici parolasıyla onaylandı", depot);
    }
}

/// <summary>The unsigned UBL preparation of a ready e-document draft (İmzasız UBL hazırlığı).</summary>
partial class App {
    /// <summary>Signed in: the server reserves the next number of the series for the year (answered in Code).</summary>
    void ReserveUblNumber(EDocumentRecord doc, TextBox series, DateTimePicker date, TextBox number) {
        try {
            // The series is trimmed and upper-cased before the check and is written back in that
            // form after a successful reservation.
            string s = series.Text.Trim().ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Z0-9]{3}$")) throw new ArgumentException("Seri 3 harf veya rakam olmalı.");
            // The reserved number comes back in the response's Code; any failure, including a
            // missing session, is caught and shown.
            var r = remote.Require(new ApiRequest { Op = "ubl-reserve-number", DraftId = doc.Id, Series = s, Year = date.Value.Year });
            number.Text = r.Code; series.Text = s;
        } catch (Exception ex) { ShowOperationProblem(ex.Message, "Seri / sıra ayrılmadı", false); }
    }
    /// <summary>Checks the series and number (series + year + nine digits), builds and reads back the unsigned XML, then saves it.</summary>
    void SaveUnsignedUbl(EDocumentRecord doc, TextBox series, DateTimePicker date, TextBox number, ComboBox type, ComboBox profile, TextBox reference, TextBox referenceDate, TextBox driverFirst, TextBox driverLast, TextBox driverId) {
        try {
            // Both texts are trimmed and upper-cased before checking, so lower-case input passes.
            string s = series.Text.Trim().ToUpperInvariant(), n = number.Text.Trim().ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Z0-9]{3}$")) throw new ArgumentException("Seri 3 harf veya rakam olmalı.");
            // The number must be 16 characters: three letters or digits, then 13 digits, and it
            // must start with the series followed by the picker's four-digit year, leaving nine
            // digits for the sequence.
            if (!System.Text.RegularExpressions.Regex.IsMatch(n, "^[A-Z0-9]{3}[0-9]{13}$") || !n.StartsWith(s + date.Value.Year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                throw new ArgumentException("Belge numarası seri + yıl + 9 haneli sıra olmalı (örnek: " + s + date.Value.Year + "000000001).");
            // The report is built before the XML is exported, and both come from the stored draft
            // by its id.
            string report = data.EDocumentBuildReport(doc.Id);
            string path = data.ExportEDocumentXml(doc.Id);
            MessageBox.Show(this, report + "\n\nBelge no: " + n + " · " + Convert.ToString(type.SelectedItem) + " / " + Convert.ToString(profile.SelectedItem) + "\nKaydedildi: " + path, "İmzasız UBL");
        } catch (Exception ex) { ShowOperationProblem(ex.Message, "İmzasız UBL kaydedilmedi", false); }
    }
}

/// <summary>Builder helpers on boxes: Multi makes a text box a multi-line note field.</summary>
static class TextBoxBuilder {
    /// <summary>
    /// Changes the given box in place and returns it, so it can be chained after a constructor or a
    /// Field call.
    /// </summary>
    public static TextBox Multi(this TextBox box) { box.Multiline = true; box.Height = 72; box.ScrollBars = ScrollBars.Vertical; return box; }
}
