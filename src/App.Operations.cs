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
    /// <summary>
    /// Commits a change already made on data (the service pages change it first); when the change is refused the saved
    /// copy is read again, so the refused change does not stay on screen.
    /// </summary>
    bool Commit() { if (Commit(() => { })) return true; try { if (remote != null) LoadRemote(); else if (sandbox) data = BusinessData.Load(dataFile); SyncItems(); } catch (Exception x) { ShowMessage(x.Message); } return false; }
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
    /// <summary>Cancels a job after its review (what moves back, what it cost) is confirmed.</summary>
    void CancelProduction(string id) { if (string.IsNullOrEmpty(id)) { ShowMessage("Önce bir iş emri seçin."); return; } CancelProductionReviewed(id); }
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

    // ---- technical service ----
    /// <summary>The service whose page is open: its tab is titled "Servis / id".</summary>
    string CurrentServiceId() { var t = tabs == null || tabs.SelectedTab == null ? "" : tabs.SelectedTab.Text; const string head = "Servis / "; if (!t.StartsWith(head)) throw new InvalidOperationException("Önce bir servis kaydını açın."); return t.Substring(head.Length).Trim(); }
    /// <summary>Builds the delivery document of the open service and hands it to print.</summary>
    void Receipt(Action<string> print) { try { print(ServiceDeliveryDocument.Build(data, CurrentServiceId(), CurrentTradeRole, DateTime.UtcNow)); } catch (Exception x) { ShowOperationProblem(x.Message, "Servis teslim belgesi", false); } }
    void Receipt(Action<string, ServicePrintRecord> save) { try { var id = CurrentServiceId(); save(ServiceDeliveryDocument.Build(data, id, CurrentTradeRole, DateTime.UtcNow), new ServicePrintRecord { PrintNo = "Servis-Teslim-" + id + "-" + Stamp(), Service = id, Utc = DateTime.UtcNow }); } catch (Exception x) { ShowOperationProblem(x.Message, "Servis teslim belgesi", false); } }
    void PrintText(string document) { DocumentWindow(document, "A4 belge"); }
    /// <summary>Saves a printed document as text under the name offered; the record's number is written at its end.</summary>
    void SaveTextDocumentWithRecord(string name, string document, ServicePrintRecord record)
    {
        using (var d = new SaveFileDialog { InitialDirectory = ExportDir.FullName, FileName = name, Filter = "Metin (*.txt)|*.txt", AddExtension = true })
            if (d.ShowDialog(this) == DialogResult.OK) { File.WriteAllText(d.FileName, document + Environment.NewLine + "Kayıt: " + record.PrintNo + " / " + record.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), new System.Text.UTF8Encoding(true)); Preview("Teslim belgesi", d.FileName); }
    }
    /// <summary>Exports the open service's history as CSV.</summary>
    void ServiceHistory()
    {
        string id; try { id = CurrentServiceId(); } catch (Exception x) { ShowMessage(x.Message); return; }
        var c = data.ServiceCases.Where(x => x.Id == id || x.CardId == id).OrderByDescending(x => x.ReceivedUtc).FirstOrDefault(); if (c == null) { ShowMessage("Bu serviste geçmiş yok."); return; }
        Func<string, string> q = v => { v = v ?? ""; return v.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v; };
        CsvFile("Servis_Gecmisi_" + id + "_" + Stamp() + ".csv", "Tarih;İşlem;Durum;Not;Kullanıcı\r\n" + string.Concat(c.History.Select(h => h.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ";" + q(h.Kind) + ";" + q(h.State) + ";" + q(h.Note) + ";" + q(h.Actor) + "\r\n")), "Servis geçmişi");
    }
    /// <summary>Accepts a delivered device again as a new service record and opens it.</summary>
    void ServiceReopen(string id)
    {
        var fault = Prompt("Tekrar kabul", "Cihaz yeniden kabul edilecek; önceki servis kaydı korunur. Yeni arızayı yazın.", "");
        if (fault == null) return; ServiceCard card = null;
        if (Commit(() => card = data.ReopenService(id, fault))) ServiceDetails(card.Id);
    }
    /// <summary>Opens the customer tracking link dialog of the open service.</summary>
    void ServiceTrackingLink() { try { CustomerPortalDialog(CurrentServiceId()); } catch (Exception x) { ShowMessage(x.Message); } }

    // ---- scope classes of the label page and the advance refund ----
    private sealed class AdvanceScope { public App owner; public string id; }
    private sealed class RefundDialogScope { public Form d; }
    private sealed class LabelItemFilter
    {
        public LabelPageScope owner; public string keep;
        /// <summary>Cards whose code, name or barcode holds the search text (all when it is empty).</summary>
        public bool Matches(ItemCard x) { var q = owner.search == null ? "" : owner.search.Text.Trim(); return q.Length == 0 || (x.Id + " " + x.Name + " " + x.Barcode).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0; }
        public bool IsKept(ItemCard x) { return x.Id == keep; }
    }
}
