using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class App : Form
{
    // ---- small helpers of the operations pages ----
    /// <summary>The id part of a "id | name" choice (empty when nothing is chosen).</summary>
    string ExtractId(object selected) { var s = Convert.ToString(selected) ?? ""; int bar = s.IndexOf('|'); return (bar >= 0 ? s.Substring(0, bar) : s).Trim(); }
    string ID(ComboBox box) { return box == null ? "" : ExtractId(box.SelectedItem); }
    string ID(string text) { return ExtractId(text); }
    /// <summary>One grid row as a CSV line separated by ';' (a value holding ';' or quotes is quoted).</summary>
    string Join(DataGridViewRow row) { return string.Join(";", row.Cells.Cast<DataGridViewCell>().Select(c => { var s = Convert.ToString(c.Value) ?? ""; return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; })); }
    string Stamp() { return DateTime.Now.ToString("yyyyMMdd-HHmmss"); }
    /// <summary>Tells where an export was written and offers to open its folder.</summary>
    void Preview(string title, string file) { if (MessageBox.Show(this, file + "\r\n\r\nDosya kaydedildi. Klasör açılsın mı?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch (Exception x) { ShowMessage(x.Message); } }
    void Note(string text) { MessageBox.Show(this, text, "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    DialogResult Yesno(string text) { return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2); }
    /// <summary>Runs an action; a refusal is shown and answers false.</summary>
    bool Try(Action action) { try { action(); return true; } catch (Exception x) { ShowOperationProblem(x.Message, "İşlem yapılmadı", false); return false; } }
    /// <summary>Writes the trial area's data file after a change made outside Commit.</summary>
    void SaveData() { data.Validate(); data.Save(dataFile); SyncItems(); }
    /// <summary>Sends the whole data to the server after a change made outside Commit; a refusal reloads the server's copy.</summary>
    void SaveRemote() { if (!remote.Save(data)) { var error = remote.Error; LoadRemote(); throw new InvalidOperationException(error ?? "Sunucu kaydı reddetti."); } }
    /// <summary>Asks for one line of text; null when cancelled.</summary>
    string Prompt(string title, string text, string value)
    {
        using (var d = Editor(title))
        {
            var f = Flow(d, true); f.Controls.Add(L(text, 10)); var box = Field(f, "", value ?? ""); box.Width = 900; string result = null;
            f.Controls.Add(Btn("Tamam", () => { result = box.Text; d.DialogResult = DialogResult.OK; d.Close(); }, true));
            return d.ShowDialog(this) == DialogResult.OK ? result : null;
        }
    }
    /// <summary>Writes a CSV export of a header and its lines under a chosen file name.</summary>
    void Csv(string name, string header, IEnumerable<string> lines) { CsvFile(name, header + string.Join("\r\n", lines) + "\r\n"); }
    /// <summary>Re-opens the serial / lot page after a change on it.</summary>
    void RefreshTrackingPage() { TrackingPage(); }
    /// <summary>Reloads the server's data (signed in) and shows the plan list again.</summary>
    void RefreshLan() { if (remote != null) LoadRemote(); PlanList(); }

    // ---- production ----
    /// <summary>The recipe chosen in the recipe grid of the production page.</summary>
    ProductRecipe SelectedRecipe()
    {
        var page = tabs == null || tabs.SelectedTab == null ? null : tabs.SelectedTab;
        var grid = page == null ? null : Descendants(page).OfType<DataGridView>().FirstOrDefault(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "Kimlik");
        if (grid == null || grid.CurrentRow == null) { ShowMessage("Önce listeden bir reçete seçin."); return null; }
        var id = Convert.ToString(grid.CurrentRow.Cells[0].Value); return data.Recipes.FirstOrDefault(x => x.Id == id);
    }
    static IEnumerable<Control> Descendants(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in Descendants(x)) yield return y; } }
    void NewRecipeVersion() { var r = SelectedRecipe(); if (r != null) RecipeEditor(r); }
    void PublishRecipe() { var r = SelectedRecipe(); if (r != null && Commit(() => data.PublishRecipe(r.Id))) { ProductionPage(); Note(r.Name + " / v" + r.Version + " yayınlandı; yeni iş emirleri bu sürümü kullanır."); } }
    void CancelProduction(string id) { if (string.IsNullOrEmpty(id)) { ShowMessage("Önce bir iş emri seçin."); return; } if (Yesno(id + " iptal edilsin mi? Tamamlanmış üretimin stok hareketleri geri alınır.") == DialogResult.Yes) CancelProductionReviewed(id); }
    void MultiProductionPlan(string id) { if (string.IsNullOrEmpty(id)) { ShowMessage("Önce bir iş emri seçin."); return; } ShowMultiLevelPlan(id); }

    // ---- serial / lot on document lines ----
    /// <summary>Chooses the serial / lot of the grid's current line; kept in the row's Tag and shown in its first cell's tip.</summary>
    void EditTrace(DataGridView g)
    {
        if (g.CurrentRow == null) return; var row = g.CurrentRow; var item = Convert.ToString(row.Cells[0].Value);
        if (data.TrackingMode(item) == "Yok") { ShowMessage("Bu ürün seri / lot takipli değil."); return; }
        using (var d = Editor("Belge satırı / seri ve lot"))
        {
            var f = Flow(d, true); var selected = TraceFields(f, item, row.Tag as TraceSelection);
            f.Controls.Add(Btn("Seçimi uygula", () => { var value = selected(); if (value == null) { ShowMessage("Seri veya lot seçin."); return; } row.Tag = value; row.Cells[0].ToolTipText = !string.IsNullOrEmpty(value.Lot) ? "Lot: " + value.Lot : "Seri: " + string.Join(", ", value.Serials ?? new List<string>()); d.Close(); }, true));
            d.ShowDialog(this);
        }
    }
    /// <summary>Adds the chosen card as a quote line: one unit at its sale price and VAT terms.</summary>
    void AddDocLine(DataGridView g, List<ItemCard> items, string selected)
    {
        var id = ExtractId(selected); var it = items.FirstOrDefault(x => x.Id == id); if (it == null) { ShowMessage("Önce bir stok veya hizmet kartı seçin."); return; }
        var t = TaxMath.Calculate(it.Price, 0, it.VatRate, it.TaxIncluded);
        g.Rows.Add(it.Id, it.Name, it.Unit ?? "Adet", 1m, it.Price, 0m, it.VatRate, it.TaxIncluded, t.Net, t.Vat, t.Gross);
    }

    // ---- scope classes of the label page and the advance refund ----
    private sealed class jg { public App ebv; public string id; }
    private sealed class jh { public Form d; }
    private sealed class ko
    {
        public kn egx; public string keep;
        /// <summary>Cards whose code, name or barcode holds the search text (all when it is empty).</summary>
        public bool egy(ItemCard x) { var q = egx.search == null ? "" : egx.search.Text.Trim(); return q.Length == 0 || (x.Id + " " + x.Name + " " + x.Barcode).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0; }
        public bool egz(ItemCard x) { return x.Id == keep; }
    }
    private sealed partial class kn { bool egv(ItemCard x) { return x.Id == egc.Key(product); } }
}
