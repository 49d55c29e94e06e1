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
    const decimal MarginMm = 2m, FeedMm = 8m, Advance = 0.6m, LineSpacing = 1.2m;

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
            // Drawn in tenths of a millimetre through a world scale over the page's points, with fonts
            // in world units: Mono draws text in the surface's own unit only, and rounds glyphs
            // visibly in coarser units.
            var g = e.Graphics; g.PageUnit = GraphicsUnit.Point; g.ScaleTransform(7.2f / 25.4f, 7.2f / 25.4f);
            float em = (float)EmMm(widthMm) * 10, height = em * (float)LineSpacing, y = (float)MarginMm * 10, left = (float)MarginMm * 10;
            var lines = Lines(text);
            using (var body = new Font(FontFamily.GenericMonospace, em, GraphicsUnit.World))
            using (var title = new Font(FontFamily.GenericMonospace, em * scale, FontStyle.Bold, GraphicsUnit.World))
            using (var centre = new StringFormat { Alignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.DrawString(lines[0].Trim(), title, Brushes.Black, new RectangleF(left, y, widthMm * 10 - 2 * left, height * scale), centre);
                y += height * scale;
                for (int i = 1; i < lines.Length; i++) { g.DrawString(lines[i], body, Brushes.Black, left, y); y += height; }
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
