using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The helpers that the trade pages call: the page body of the App.Forms.cs pages, the short dialog
/// helpers of App.LegacyDialogs.cs, cancel reasons, order delivery and the document history report.
/// </summary>
partial class App : Form
{
    // ---- App.Forms.cs pages: one body (f) in the tab of their navigation route ----
    /// <summary>Empties the tab of the calling page (a plan page in "Talep, teklif ve sipariş", a serial/lot page in "Seri / lot ve kalite") and makes f its new body.</summary>
    void Clear([CallerMemberName] string caller = "")
    {
        string page = caller.StartsWith("Legacy") ? caller.Substring(6) : caller;
        string route = page == "PlanList" || page == "PlanDetails" ? "Talep, teklif ve sipariş" : page == "TrackingPage" || page == "TraceHistory" ? "Seri / lot ve kalite" : caller;
        var tab = OpenTab(route);
        foreach (var old in tab.Controls.Cast<Control>().ToArray()) old.Dispose();
        tab.Controls.Clear();
        f = Flow(tab, true); FitProfessionalPage(f);
    }
    Label Title(string text, int size, int bottom) { return new Label { Text = text, AutoSize = false, Width = 900, Height = size * 2, Margin = new Padding(3, 3, 3, bottom), Font = new Font("Segoe UI Semibold", size), ForeColor = ink }; }
    /// <summary>A grid of "A|B|C" columns, width wide and height high (300 when none is given).</summary>
    DataGridView Table(string columns, int width, int? height = null, AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left) { var g = Table(columns.Split('|'), height ?? 300); g.Width = width; g.Anchor = anchor; return g; }
    Form Editor(string caption, int width, int height) { var d = Editor(caption); d.Size = new Size(width, height); return d; }
    /// <summary>The item cards as "id | name" choices.</summary>
    ComboBox Items(Form d) { var c = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(data.Items.Select(x => x.Id + " | " + x.Name).ToArray()); if (c.Items.Count > 0) c.SelectedIndex = 0; return c; }
    /// <summary>The party cards as "id | name" choices (the form of data.PartyRow).</summary>
    ComboBox Party(Form d, string label) { var c = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = label }; c.Items.AddRange(data.Parties.Select(x => x.Id + " | " + x.Name).ToArray()); if (c.Items.Count > 0) c.SelectedIndex = 0; return c; }
    static string Num(decimal value) { return value.ToString("0.###"); }
    IEnumerable<ServiceCard> Services() { return data.Services; }
    string Tracking(ItemCard item) { return data.TrackingMode(item.Id); }
    NumericUpDown D(decimal min, decimal max, decimal value) { return new NumericUpDown { Width = 250, DecimalPlaces = 3, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) }; }

    // ---- App.LegacyDialogs.cs dialogs: fields go under each other in the body of the form ----
    static FlowLayoutPanel Body(Control c)
    {
        var flow = c as FlowLayoutPanel; if (flow != null) return flow;
        var body = c.Controls.OfType<FlowLayoutPanel>().FirstOrDefault(x => x.Name == "body");
        if (body == null) { body = new FlowLayoutPanel { Name = "body", Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) }; c.Controls.Add(body); body.BringToFront(); }
        return body;
    }
    /// <summary>A labelled control: the row is added to the parent and returned.</summary>
    Control F(Control parent, string label, Control control) { var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) }; row.Controls.Add(new Label { Text = label, Width = 180, Height = 30, TextAlign = ContentAlignment.MiddleLeft }); row.Controls.Add(control); Body(parent).Controls.Add(row); return row; }
    DataGridView R(string[] headers) { return Table(headers, 300); }
    Button C(string text, Action action) { return Btn(text, action, false); }
    FlowLayoutPanel L(Control[] controls) { var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 }; p.Controls.AddRange(controls); return p; }
    FlowLayoutPanel Panel(string title) { return Page(title); }
    TextBox TB(Control d, string label) { var t = new TextBox { Width = 320 }; F(d, label, t); return t; }
    ComboBox Cmb(Control d, string label, IEnumerable<string> items) { var c = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(items.Cast<object>().ToArray()); if (c.Items.Count > 0) c.SelectedIndex = 0; F(d, label, c); return c; }
    NumericUpDown N(Control d, string label, decimal min, decimal max, decimal value) { var n = new NumericUpDown { Width = 200, DecimalPlaces = 2, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), ThousandsSeparator = true }; F(d, label, n); return n; }
    TurkishDateTimePicker D(string label, DateTime value) { return new TurkishDateTimePicker { Width = 200, Format = DateTimePickerFormat.Short, Value = value, AccessibleName = label }; }
    TurkishDateTimePicker D(Control d, string label, DateTime value) { var p = D(label, value); F(d, label, p); return p; }
    static string AmountText(decimal value) { return value.ToString("N2"); }
    static void LockComboText(ComboBox c) { c.DropDownStyle = ComboBoxStyle.DropDownList; }
    void BottomActions(Form d, Button[] buttons) { var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft }; foreach (var b in buttons.Reverse()) bar.Controls.Add(b); d.Controls.Add(bar); }
    /// <summary>A party choice of a dialog, named for the dialog's keys, with a hint under it.</summary>
    ComboBox Party(Form d, string name, string label, string hint) { var c = Party(d, label); c.Name = name; c.Width = 320; F(d, label, c); if (!string.IsNullOrEmpty(hint)) Body(d).Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.DimGray }); return c; }
    /// <summary>A cash box, bank or POS choice for a money movement of the given kind; selected is chosen when given.</summary>
    ComboBox Finance(Form d, string name, string label, string selected, string kind, string hint)
    {
        var c = new ComboBox { Name = name, Width = 320, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = kind };
        c.Items.AddRange(data.FinanceCards.Where(x => x.Kind == "Kasa" || x.Kind == "Banka" || x.Kind == "POS").Select(x => x.Id + " | " + x.Name).ToArray());
        if (c.Items.Count > 0) c.SelectedIndex = 0; if (!string.IsNullOrEmpty(selected)) ChooseKey(c, selected);
        F(d, label, c); if (!string.IsNullOrEmpty(hint)) Body(d).Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.DimGray });
        return c;
    }
    /// <summary>The party's sale and purchase documents that are still open, as "key | number / open" choices.</summary>
    ComboBox OpenDocument(Form d, string label, string party)
    {
        var docs = data.Entries.Where(x => !x.Cancelled && x.Party == party && (x.Type == "Satış" || x.Type == "Alış")).Select(data.DocumentKey).Distinct().Select(data.GetDocumentHistory).Where(h => h.Open > 0);
        return Cmb(d, label, docs.Select(h => h.Key + " | " + h.Number + " / " + h.Open.ToString("N2") + " ₺"));
    }
    static readonly string[] ReversalHistoryColumns = { "Kayıt", "Avans", "Tür", "Tutar", "Tarih", "Durum" };
    object[] ReversalHistoryRow(Entry e) { return new object[] { e.Id, e.AdvanceOf, e.Type, AmountText(e.Amount), BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"), e.Cancelled ? "İptal" : "Etkin" }; }

    // ---- cancel reasons, refresh, order delivery ----
    /// <summary>Asks the cancel reason (a kind and a text of at least five characters), cancels in one commit, then says done and goes on.</summary>
    void CancelReasonEditor(string title, Action<string, string> cancel, Action after, string done)
    {
        using (var d = Editor(title))
        {
            var p = Flow(d, true);
            var code = Select(p, "İptal nedeni", new[] { "Hatalı kayıt", "Cari vazgeçti", "Tutar düzeltmesi", "Diğer" });
            var reason = Field(p, "Gerekçe (en az beş karakter)", "");
            p.Controls.Add(Btn("İptal et", () => { if (reason.Text.Trim().Length < 5) { MessageBox.Show("Gerekçe en az beş karakter olmalıdır.", title); return; } if (Commit(() => cancel(code.Text, reason.Text.Trim()))) { d.Close(); MessageBox.Show(done, title); after(); } }, true));
            d.ShowDialog(this);
        }
    }
    /// <summary>After a page changed the data itself: saves the change (or sends it to the server) and shows the page again.</summary>
    void SaveAndRefresh() { if (Commit(() => { })) RefreshCurrent(); }
    /// <summary>Delivers the quantities of an order through FulfillOrder; depot is a "id | name" choice.</summary>
    void ApplyIfVerified(string number, string depot, TradePlan order, Func<TradePlanLine, decimal> quantity, Func<TradePlanLine, TraceSelection> trace)
    {
        data.FulfillOrder(order.Id, number, DateTime.Today, (depot ?? "").Split('|')[0].Trim(), order.Lines.ToDictionary(l => l.Id, quantity), order.Lines.ToDictionary(l => l.Id, trace));
    }
    /// <summary>An entry that moved stock (has an item and a depot).</summary>
    static bool Operational(Entry e) { return !string.IsNullOrEmpty(e.Item) && (!string.IsNullOrEmpty(e.From) || !string.IsNullOrEmpty(e.To)); }
    /// <summary>A scanned code as typed through a Turkish keyboard: trimmed, with the dotless/dotted i read as the scanner's i.</summary>
    static string ReadTurkishBarcode(string text) { return (text ?? "").Trim().Replace('ı', 'i').Replace('İ', 'I'); }

    // ---- document history report ----
    void FinanceList(string title, string party)
    {
        var p = data.Parties.FirstOrDefault(x => x.Id == party);
        if (p == null) { MessageBox.Show("Belgenin carisi güncel kayıtlarda bulunamadı.", title); return; }
        PartyStatement(p);
    }
    /// <summary>The history of a document as an HTML report page.</summary>
    string LoadDocumentHistory(DocumentHistoryResult h)
    {
        Func<object, string> e = x => WebUtility.HtmlEncode(Convert.ToString(x));
        var s = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + e(h.Number) + "</title></head><body>");
        s.Append("<h1>" + e(h.Kind + " " + h.Number) + "</h1><p>" + e(h.PartyName) + " · " + e(DocumentHistoryResult.Local(h.Date).ToString("dd.MM.yyyy")) + " · " + (h.Cancelled ? "İptal" : "Kayıtlı") + "</p>");
        s.Append("<p>İlk belge: " + h.OriginalGross.ToString("N2") + " TL · Etkin: " + h.ActiveGross.ToString("N2") + " · İade: " + h.Returned.ToString("N2") + " · Mahsup: " + h.Allocated.ToString("N2") + " · Geri ödeme: " + h.Refunded.ToString("N2") + " · Açık: " + h.Open.ToString("N2") + " TL</p>");
        s.Append("<table border=\"1\" cellspacing=\"0\" cellpadding=\"4\"><tr><th>Zaman</th><th>İşlem</th><th>Kaynak kayıt</th><th>İşlem tutarı</th><th>Bu belgeye aktif mahsup</th><th>Durum</th><th>Kullanıcı</th><th>Açıklama</th></tr>");
        foreach (var x in h.Events) s.Append("<tr><td>" + e(DocumentHistoryResult.Local(x.Date).ToString("dd.MM.yyyy HH:mm")) + "</td><td>" + e(x.Kind) + "</td><td>" + e(x.Source) + "</td><td>" + x.Amount.ToString("N2") + "</td><td>" + x.AppliedToDocument.ToString("N2") + "</td><td>" + (x.Cancelled ? "İptal" : "Kayıtlı") + "</td><td>" + e(x.Actor ?? "—") + "</td><td>" + e(x.Detail) + "</td></tr>");
        return s.Append("</table></body></html>").ToString();
    }
    /// <summary>Writes a report page to path and previews it as text, with printing and opening the file.</summary>
    void NamedReport(string html, string title, string path, string caption, string name)
    {
        File.WriteAllText(path, html, new UTF8Encoding(true));
        string text = title + Environment.NewLine + Environment.NewLine + WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(html.Replace("</tr>", Environment.NewLine).Replace("</p>", Environment.NewLine).Replace("</h1>", Environment.NewLine).Replace("</td>", "  ").Replace("</th>", "  "), "<[^>]+>", ""));
        using (var d = new Form { Text = caption, Size = new Size(900, 640), StartPosition = FormStartPosition.CenterParent, Font = Font })
        {
            var box = new TextBox { Name = name, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), Text = text };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48 };
            bar.Controls.Add(Btn("Yazdır", () => new PrintAction { request = new PrintRequest { owner = this, text = text, kind = "A4 belge" }, dialog = d }.Run(), true));
            bar.Controls.Add(Btn("Dosyayı aç", () => { try { Process.Start(path); } catch (Exception x) { MessageBox.Show(x.Message, caption); } }, false));
            bar.Controls.Add(Btn("Kapat", d.Close, false));
            d.Controls.Add(box); d.Controls.Add(bar); d.ShowDialog(this);
        }
    }
}
