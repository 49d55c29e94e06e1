/*
 * Lets a manager set an item's stock in one depot to a counted total, lists past counts, and
 * provides reusable lot and serial input fields. When the count editor opens, it records the
 * depot's stock as a baseline. It recomputes the live amount and the difference on every change.
 * It refuses to save if the count equals the system amount or if stock has moved since the
 * baseline was taken. Saved counts appear in the history as count-in or count-out entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

partial class App : Form
{
    void StockCountEditor(string id)
    {
        // Only the exact role string Yönetici passes; everyone else gets an exception before any
        // form is built.
        if (CurrentTradeRole != "Yönetici") throw new UnauthorizedAccessException("Stok miktarını yalnız yönetici güncelleyebilir.");
        var item = data.Items.Single(x => x.Id == id);
        // Service-only items hold no physical stock, so the editor ends with a message.
        if (item.ServiceOnly) { MessageBox.Show(this, "Hizmet kartında fiziksel stok tutulmaz."); return; }
        using (var d = Editor("Stok miktarını güncelle"))
        {
            var f = Flow(d, true);
            f.Controls.Add(L(item.Name, 18)); f.Controls.Add(L("", 10));
            ComboBox depot = Select(f, "Depo", DepotOptions()); ChooseKey(depot, BusinessData.MainDepot);
            // expected is the baseline for the change check at save time, and it is reset whenever
            // the depot changes.
            decimal expected = data.Stock(id, Key(depot));
            Label current = L("", 12); f.Controls.Add(current);
            // The target starts at the current stock, so saving without editing is refused as an
            // unchanged count.
            NumericUpDown target = Number(f, "Yeni toplam stok miktarı", expected, 0, 1000000);
            target.Name = "stockCountTarget"; QuantityRules.Configure(target, item.Unit);
            Label difference = L("", 12); f.Controls.Add(difference);
            TextBox note = Field(f, "Gerekçe / açıklama", "Mevcut stok sayımı"); note.Name = "stockCountReason"; note.MaxLength = 1000;
            Func<TraceSelection> traceValue = TraceFields(f, id, null);
            if (data.TrackingMode(id) != "Yok") f.Controls.Add(L("", 10));
            // render reads live stock each time it runs. A live 7.25 with a target of 10 shows
            // +2.75, and an equal target shows 0.
            Action render = () => {
                decimal liveStock = data.Stock(id, Key(depot));
                current.Text = "Bu depodaki güncel sistem miktarı: " + liveStock.ToString("N3") + " " + item.Unit;
                decimal change = target.Value - liveStock;
                difference.Text = "Kaydedilecek değişiklik: " + change.ToString("+#,0.###;-#,0.###;0") + " " + item.Unit + "  |  Stok maliyeti aynı kalır; gerçek değeri muhasebeden hesaplayın.";
            };
            // Changing depot resets the baseline to that depot's stock, so the save check compares
            // against the depot actually being counted.
            depot.SelectedIndexChanged += (sender, e) => { expected = data.Stock(id, Key(depot)); render(); }; target.ValueChanged += (sender, e) => render();
            render();
            f.Controls.Add(Btn("Stok miktarını kaydet", () => {
                try {
                    string depotKey = Key(depot);
                    decimal before = data.Stock(id, depotKey), after = target.Value;
                    // A count equal to the system amount creates no record.
                    if (after == before) throw new InvalidOperationException("Sayılan miktar sistem miktarıyla aynı; kayıt oluşturulmadı.");
                    // Form açıldıktan sonra değişen stok üzerine sayım yazılmaz.
                    if (Math.Round(data.Stock(id, depotKey), 3, MidpointRounding.AwayFromZero) != Math.Round(expected, 3, MidpointRounding.AwayFromZero)) { render(); throw new InvalidOperationException("Stok bu sayım ekranı açıldığından beri değişti. Güncel miktarı kontrol edip yeniden girin."); }
                    // The trace selection is read only when Commit runs. On success the dialog
                    // closes and the stock page is rebuilt.
                    if (Commit(() => data.CountStock(id, depotKey, after, note.Text, traceValue()))) { d.Close(); ProStock(); }
                }
                catch (Exception e) { MessageBox.Show(e.Message); }
            }, true));
            d.ShowDialog(this);
        }
    }

    void StockCountHistory(string id)
    {
        Panel panel = Page("Stok sayım geçmişi");
        var item = data.Items.Single(x => x.Id == id);
        panel.Controls.Add(L(item.Name, 16));
        DataGridView grid = Table(new[] { "Tarih", "Depo", "Eski toplam", "Yeni toplam", "Fark", "Yönetici", "Gerekçe", "Durum" }, 360);
        // Only this item's count entries that Operational accepts are listed, newest first.
        // Increases show the To depot and a positive difference; decreases show the From depot and
        // a negated quantity, so a count-out of 3 reads -3.
        foreach (var e in data.Entries.Where(x => (x.Type == "Stok sayım girişi" || x.Type == "Stok sayım çıkışı") && x.Item == id && Operational(x)).OrderByDescending(x => x.Date)) grid.Rows.Add(e.Date.ToString("dd.MM.yyyy HH:mm:ss"), e.Type == "Stok sayım girişi" ? e.To : e.From, e.StockCountBefore, e.StockCountAfter, e.Type == "Stok sayım girişi" ? e.Qty : -e.Qty, e.StockCountActor, e.Note, e.Cancelled ? "İptal" : "Kayıtlı");
        panel.Controls.Add(grid); panel.Controls.Add(Btn("Stok ve ürünlere dön", ProStock));
    }

    Func<TraceSelection> RawTraceFields(FlowLayoutPanel f, string title, TraceSelection value = null)
    {
        f.Controls.Add(L(title, 12)); TextBox lot = Field(f, "Lot numarası (Seri yönteminde boş bırakın)", value == null ? "" : value.Lot ?? ""); lot.MaxLength = 100; f.Controls.Add(L("", 10));
        TextBox entries = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 560, Height = 100, MaxLength = 110_000, Text = value != null && value.Serials != null ? string.Join(Environment.NewLine, value.Serials) : "" }; f.Controls.Add(entries);
        // The returned delegate parses the box when it is called, not when it is built. Entries
        // are split on comma, semicolon, tab and line breaks and then trimmed. Each may have up to
        // 100 characters and must be unique ignoring case, and more than 10,000 are refused. The
        // lot text is returned exactly as typed.
        return () => { var serials = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (string part in entries.Text.Split(new[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)) { string trimmed = part.Trim(); if (trimmed.Length == 0) continue; if (trimmed.Length > 100) throw new ArgumentException("Seri numarası en fazla 100 karakter olabilir."); if (!seen.Add(trimmed)) throw new ArgumentException("Aynı seri numarası bu işlemde birden fazla girilemez."); serials.Add(trimmed); if (serials.Count > 10_000) throw new ArgumentException("Tek işlemde en fazla 10000 seri numarası girilebilir."); } return new TraceSelection { Lot = lot.Text, Serials = serials }; };
    }

}
