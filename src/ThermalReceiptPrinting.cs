using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

/// <summary>
/// Prints a receipt text on a continuous 58 / 80 mm roll as one page: a monospaced font sized so
/// that a line of the receipt (width in mm × 6 / 10 characters, as RetailCheckout.Receipt writes
/// it) fills the printable width; the first line, the business name, is drawn scale times larger.
/// </summary>
internal static class ThermalReceiptPrinting
{
    const decimal MarginMm = 2m, FeedMm = 8m, PointMm = 0.3528m, Advance = 0.6m, LineSpacing = 1.2m;

    static int Columns(int widthMm) { return Math.Max(24, widthMm * 6 / 10); }
    /// <summary>The font em in mm for which one line of the receipt fills the printable width.</summary>
    static decimal EmMm(int widthMm) { return (widthMm - 2 * MarginMm) / Columns(widthMm) / Advance; }
    static string[] Lines(string text) { return (text ?? "").Replace("\r\n", "\n").TrimEnd('\n').Split('\n'); }

    public static decimal RequiredHeightMm(string text, int widthMm, int businessNameScale)
    {
        decimal line = EmMm(widthMm) * LineSpacing; var lines = Lines(text);
        return Math.Round(2 * MarginMm + FeedMm + line * (lines.Length - 1) + line * Math.Max(1, Math.Min(3, businessNameScale)), 1);
    }
    public static void Attach(PrintDocument document, string text, int businessNameScale)
    {
        if (document == null || string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Yazdırılacak fiş metni gerekli.");
        int scale = Math.Max(1, Math.Min(3, businessNameScale));
        document.PrintPage += delegate (object s, PrintPageEventArgs e)
        {
            int widthMm = (int)Math.Round(e.PageBounds.Width * 25.4m / 100m);
            float em = (float)(EmMm(widthMm) / PointMm), y = e.MarginBounds.Top, left = e.MarginBounds.Left;
            var lines = Lines(text);
            using (var body = new Font(FontFamily.GenericMonospace, em, GraphicsUnit.Point))
            using (var title = new Font(FontFamily.GenericMonospace, em * scale, FontStyle.Bold, GraphicsUnit.Point))
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    var font = i == 0 ? title : body; string line = i == 0 ? lines[i].Trim() : lines[i];
                    float x = left;
                    if (i == 0) x = Math.Max(left, left + (e.MarginBounds.Width - e.Graphics.MeasureString(line, font).Width) / 2);
                    e.Graphics.DrawString(line, font, Brushes.Black, x, y);
                    y += font.GetHeight(e.Graphics);
                }
            }
            e.HasMorePages = false;
        };
    }
}

/// <summary>Recognises receipt printers by their paper: a roll of about 58 or 80 mm.</summary>
internal static class ThermalReceiptDetection
{
    public static bool IsRollWidth(decimal mm) { return Math.Abs(mm - 58m) <= 2m || Math.Abs(mm - 80m) <= 2m; }
    /// <summary>One "Sürücü: PAPER" profile for each printer and roll width that a driver offers.</summary>
    public static List<App.PrintProfile> FindProfiles(IEnumerable<string> printers, Func<string, List<PaperSize>> sizes)
    {
        var found = new List<App.PrintProfile>();
        foreach (string printer in printers)
        {
            List<PaperSize> papers;
            try { papers = sizes(printer) ?? new List<PaperSize>(); } catch { continue; }
            foreach (var size in papers)
            {
                decimal width = Math.Round(size.Width * 0.254m, 1);
                if (!IsRollWidth(width) || found.Any(p => p.Printer == printer && Math.Abs(p.Width - width) <= 2m)) continue;
                found.Add(new App.PrintProfile { Printer = printer, Paper = "Sürücü: " + size.PaperName, Width = width, Height = Math.Round(size.Height * 0.254m, 1) });
            }
        }
        return found;
    }
}
