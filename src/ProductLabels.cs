/*
 * Lays out product labels from a template and an item's content, and sends them to a Windows
 * printer. ProductLabelTemplate holds the label size, margins, font size, barcode kind and which
 * fields to show, and its Validate runs before any size is used. ProductLabelBarcode turns the
 * barcode text into a string of module bits. ProductLabelRenderer.Draw stacks the business, name
 * and price rows, then those bars, then the code row, in millimetre coordinates. Preview renders
 * one label to a 300 dpi bitmap. BatchDocument builds a PrintDocument that picks matching driver
 * paper, checks the plan against the printer's resolution and prints one label per page through a
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

public sealed partial class ProductLabelTemplate
{
    public string Name = "50 x 30 mm";
    public string Printer = "";
    public string BarcodeType = "Otomatik";
    /// <summary>
    /// These defaults pass Validate, leaving 50 − 2·2 = 46 mm of usable width and 30 − 2·2 = 26 mm
    /// of height.
    /// </summary>
    public decimal Width = 50, Height = 30, Margin = 2, FontSize = 9;
    public bool ShowBusiness, ShowName = true, ShowPrice = true, ShowBarcode = true, ShowCode = true;
    /// <summary>The kind of label (empty for a product label, or ProductLabelBatchPlan.DisplayLabelType / RestaurantLabelContent.LabelType) and its rows.</summary>
    public string LabelType = "";
    public List<ProductLabelRow> Rows = new List<ProductLabelRow>();

    /// <summary>
    /// Throws ArgumentException with a user-facing message at the first broken rule. Paper, Draw,
    /// Preview and BatchDocument call it before using any size.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 80)
            throw new ArgumentException("Şablon adı 1–80 karakter olmalı.");
        if (Width < 20 || Width > 200 || Height < 15 || Height > 200)
            throw new ArgumentException("Etiket eni 20–200 mm, boyu 15–200 mm olmalı.");
        // The margin is taken from both sides, so a 20 mm wide label allows at most 2.5 mm: a 3 mm
        // margin leaves 20 − 2·3 = 14 mm, below the 15 mm floor.
        if (Margin < 0 || Margin > 10 || Width - (Margin * 2) < 15 || Height - (Margin * 2) < 10)
            throw new ArgumentException("Kenar boşluğu etikete sığmıyor.");
        if (FontSize < 6 || FontSize > 24)
            throw new ArgumentException("Yazı boyutu 6–24 punto olmalı.");
        if (new[] { "Otomatik", "EAN-13", "EAN-8", "Code 128" }.Contains(BarcodeType) == false)
            throw new ArgumentException("Barkod türü geçersiz.");
        if (ShowName == false && ShowPrice == false && ShowBarcode == false && ShowCode == false && ShowBusiness == false)
            throw new ArgumentException("En az bir etiket alanını açın.");
    }

    /// <summary>
    /// Builds a custom paper size named after the template. BatchDocument uses it only when the
    /// driver offers no size within 0.6 mm.
    /// </summary>
    public PaperSize Paper()
    {
        Validate();
        return new PaperSize(Name, MillimetresToHundredths(Width), MillimetresToHundredths(Height));
    }

    /// <summary>
    /// PaperSize counts in hundredths of an inch, so 50 mm gives 50·100/25.4 = 196.85, rounded to
    /// 197, and 30 mm gives 118.11, rounded to 118.
    /// </summary>
    public static int MillimetresToHundredths(decimal mm)
    {
        return (int)Math.Round(mm * 100m / 25.4m, MidpointRounding.AwayFromZero);
    }
}

public sealed partial class ProductLabelContent
{
    public string Business, Name, Barcode, Unit;
    public decimal Price;
}

public static class ProductLabelBarcode
{
    private static readonly string[] L = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static readonly string[] G = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
    private static readonly string[] Parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    // EAN hesabı: en sağdaki rakamdan başlayarak ağırlık 3,1,3...
    public static int CheckDigit(string digits)
    {
        if (string.IsNullOrEmpty(digits) || digits.Any(c => c < '0' || c > '9')) throw new ArgumentException("EAN yalnız rakamlardan oluşmalı.");
        var sum = 0;
        // Weights run from the right end. For "12", the 2 gets weight 3 and the 1 gets weight 1,
        // so the sum is 7 and the check digit is (10 − 7) % 10 = 3. A sum ending in 0 gives 0, not
        // 10.
        for (var i = digits.Length - 1; i >= 0; i--) sum += (digits[i] - '0') * (((digits.Length - 1 - i) % 2 == 0) ? 3 : 1);
        return (10 - sum % 10) % 10;
    }

    public static string Encode(string value, string kind)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 80) throw new ArgumentException("Barkod 1–80 karakter olmalı.");
        // Otomatik picks EAN-13 for 13 digits, EAN-8 for 8 digits and Code 128 for anything else.
        if (kind == "Otomatik") kind = value.Length == 13 && value.All(char.IsDigit) ? "EAN-13" : value.Length == 8 && value.All(char.IsDigit) ? "EAN-8" : "Code 128";
        string bits;
        if (kind == "EAN-13" || kind == "EAN-8")
        {
            // Geçersiz kontrol hanesini gizlice düzeltmeyin; hatayı gösterip ürün kartındaki
            // gerçek barkodun onarılmasını isteyin.
            var length = kind == "EAN-13" ? 13 : 8;
            if (value.Length != length || value.Any(c => c < '0' || c > '9')) throw new ArgumentException(kind + " için " + length + " rakam gerekli.");
            // The last digit must equal the check digit computed over the digits before it. A
            // mismatch is rejected and never rewritten.
            if (CheckDigit(value.Substring(0, length - 1)) != value[length - 1] - '0') throw new ArgumentException("EAN kontrol hanesi geçersiz; ürün kartındaki barkodu düzeltin. Kod otomatik değiştirilmedi.");
            var b = new StringBuilder("101");
            // EAN-13 draws bars for digits 2–7 on the left, because its first digit is carried
            // only by the G/L mix of those six. EAN-8 draws its first four digits directly.
            var left = length == 13 ? 6 : 4; var offset = length == 13 ? 1 : 0;
            for (var i = 0; i < left; i++)
            {
                var n = value[offset + i] - '0';
                // Each left digit takes its G or L pattern from the first digit's Parity row at
                // that position. EAN-8 always uses L.
                b.Append(length == 13 && Parity[value[0] - '0'][i] == 'G' ? G[n] : L[n]);
            }
            b.Append("01010");
            // Right-half digits use the bit-inverted L pattern, so an EAN-13 comes to 3 + 42 + 5 +
            // 42 + 3 = 95 modules.
            for (var i = offset + left; i < length; i++)
            {
                var pattern = L[value[i] - '0'];
                foreach (var bit in pattern) b.Append(bit == '1' ? '0' : '1');
            }
            b.Append("101");
            bits = b.ToString();
        }
        else if (kind == "Code 128")
        {
            if (value.Any(c => c < 32 || c > 126)) throw new ArgumentException("Code 128 etiketi için barkodda yalnız İngilizce harf, rakam ve standart işaret kullanın. Ürün adı Türkçe olabilir.");
            var values = new List<int> { 104 }; var checksum = 104;
            // Each character's code is its ASCII value minus 32, and it is weighted by its 1-based
            // position. "AB" gives 104 + 33·1 + 34·2 = 205, so 205 % 103 = 102 is appended before
            // the stop code 106.
            for (var i = 0; i < value.Length; i++) { var code = value[i] - 32; values.Add(code); checksum += code * (i + 1); }
            values.Add(checksum % 103); values.Add(106);
            var b = new StringBuilder();
            foreach (var code in values)
            {
                var dark = true;
                // Each pattern digit is a run width in modules. Runs alternate dark and light,
                // starting dark.
                foreach (var ch in Code128Patterns.Widths[code]) { b.Append(dark ? '1' : '0', ch - '0'); dark = !dark; }
            }
            bits = b.ToString();
        }
        else throw new ArgumentException("Barkod türü geçersiz.");
        // Ten light modules on each side keep a quiet zone. Draw counts them in the bit length it
        // scales to the label width.
        return new string('0', 10) + bits + new string('0', 10);
    }
}

public static class ProductLabelRenderer
{
    /// <param name="surface">The unit of the surface: pixels for a bitmap, points for a printed page.</param>
    public static void Draw(Graphics g, ProductLabelTemplate t, ProductLabelContent item, GraphicsUnit surface = GraphicsUnit.Pixel)
    {
        t.Validate();
        if (item == null || string.IsNullOrWhiteSpace(item.Name)) throw new ArgumentException("Ürün seçin.");
        var dpi = g.DpiX;
        // A world scale to millimetres, so template sizes are drawn as they are. Text goes through
        // the surface's own unit and world-unit fonts, since Mono draws text in that unit only, and
        // is laid out in tenths of a millimetre, where Mono's glyph rounding stays invisible.
        g.PageUnit = surface; g.Clear(Color.White);
        // A printed page gets 72/25.4 points per millimetre. A bitmap gets its own dpi per inch
        // divided by 25.4.
        if (surface == GraphicsUnit.Point) g.ScaleTransform(72f / 25.4f, 72f / 25.4f, System.Drawing.Drawing2D.MatrixOrder.Append);
        else g.ScaleTransform(dpi / 25.4f, g.DpiY / 25.4f, System.Drawing.Drawing2D.MatrixOrder.Append);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var margin = (float)t.Margin; var w = (float)(t.Width - 2 * t.Margin);
        var y = margin; var bottom = (float)(t.Height - t.Margin);
        // The em size is in world units, and the text lambda scales those by 0.1, so the 254/72
        // factor yields tenths of a millimetre. For example, 9 pt gives 31.75 units, which is
        // 3.175 mm.
        using (var font = new Font("Arial", (float)t.FontSize * 254f / 72f, FontStyle.Regular, GraphicsUnit.World))
        using (var bold = new Font("Arial", (float)t.FontSize * 254f / 72f, FontStyle.Bold, GraphicsUnit.World))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
        {
            // Each row is a band of height h at the running y. A row that would pass the bottom
            // margin throws, with 0.01 mm of slack for float rounding, and y advances by h after
            // drawing.
            Action<string, Font, float> text = (s, f, h) =>
            {
                if (y + h > bottom + 0.01f) throw new ArgumentException("Seçilen alanlar etiket boyuna sığmıyor. Boyu artırın, yazıyı küçültün veya alanları kapatın.");
                var state = g.Save(); g.ScaleTransform(0.1f, 0.1f);
                g.DrawString(s ?? "", f, Brushes.Black, new RectangleF(margin * 10, y * 10, w * 10, h * 10), sf); g.Restore(state); y += h;
            };
            // Row height is 1.25 times the font size in millimetres: 9 pt gives 9·25.4/72·1.25 ≈
            // 3.97 mm. The name row gets 1.4 times this and the price row 1.1 times.
            var line = (float)t.FontSize * 25.4f / 72f * 1.25f;
            if (t.ShowBusiness) text(item.Business, font, line);
            if (t.ShowName) text(item.Name, font, line * 1.4f);
            if (t.ShowPrice) text(item.Price.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL" + (string.IsNullOrEmpty(item.Unit) ? "" : " / " + item.Unit), bold, line * 1.1f);
            // The code row's height is reserved first, so the bars stop above it.
            var codeHeight = t.ShowCode ? line : 0;
            if (t.ShowBarcode)
            {
                var bits = ProductLabelBarcode.Encode(item.Barcode, t.BarcodeType);
                var height = bottom - y - codeHeight;
                // Bars take up to 14 mm, or less if less space is left under the text rows.
                var dark = Math.Min(14f, height);
                if (dark < 6) throw new ArgumentException("Barkod için en az 6 mm yükseklik bırakın; etiket boyunu artırın veya alan azaltın.");
                var px = 25.4f / dpi;
                // The module width is a whole number of device dots, so every bar lands on the dot
                // grid. At 300 dpi a dot is 0.0847 mm, and 46 mm over the 115 bits of an EAN-13
                // gives floor(4.72) = 4 dots, 0.339 mm per module.
                var module = (int)Math.Floor(w / px / bits.Length);
                var widthMm = module * px;
                if (module < 1 || widthMm < 0.24f) throw new ArgumentException("Barkod bu etiket enine okunaklı sığmıyor. Eni artırın veya uygun EAN barkod türünü seçin.");
                // Centres the bars in the usable width. In the example above, x = 2 + (46 −
                // 38.95)/2 ≈ 5.52 mm.
                var x = margin + (w - widthMm * bits.Length) / 2;
                for (var i = 0; i < bits.Length; i++) if (bits[i] == '1') g.FillRectangle(Brushes.Black, x + i * widthMm, y, widthMm, dark);
                y += dark;
            }
            if (t.ShowCode) text(item.Barcode, font, codeHeight);
        }
    }

    public static Bitmap Preview(ProductLabelTemplate t, ProductLabelContent item)
    {
        t.Validate();
        // At 300 dots per inch, 50 mm gives ceil(590.55) = 591 pixels and 30 mm gives ceil(354.33)
        // = 355.
        var dots = (int)Math.Ceiling((double)t.Width / 25.4 * 300d);
        var height = (int)Math.Ceiling((double)t.Height / 25.4 * 300d);
        var bitmap = new Bitmap(dots, height);
        bitmap.SetResolution(300, 300);
        try
        {
            // If Draw throws, the bitmap is disposed before rethrowing. On success the caller owns
            // it.
            using (var g = Graphics.FromImage(bitmap)) Draw(g, t, item);
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    public static PrintDocument Document(ProductLabelTemplate t, ProductLabelContent item, int copies)
    {
        // Tek ürün yazdırmak da aynı toplu baskı mantığını kullanır.
        return BatchDocument(t, new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = item, Copies = copies } }));
    }

    public static PrintDocument BatchDocument(ProductLabelTemplate template, ProductLabelBatchPlan plan)
    {
        if (template == null || plan == null) throw new ArgumentException("Şablon ve baskı listesi gerekli.");
        var t = WireJson.Clone(template); t.Validate();
        var d = new PrintDocument();
        try
        {
            d.DocumentName = plan.ProductCount == 1 ? "SysaNix ürün etiketi" : "SysaNix toplu etiket";
            d.PrinterSettings.PrinterName = t.Printer;
            if (!d.PrinterSettings.IsValid) throw new ArgumentException("Windows yazıcısı bulunamadı. Sürücüyü kurup yazıcıları yenileyin.");
            // Önce şablon ölçüsüne 0,6 mm içinde uyan sürücü kağıdını arayın...
            var p = d.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(x =>
                Math.Abs((decimal)x.Width * 25.4m / 100m - t.Width) < 0.6m && Math.Abs((decimal)x.Height * 25.4m / 100m - t.Height) < 0.6m);
            // Driver sizes are in hundredths of an inch, so a 197 × 118 entry converts to about
            // 50.04 × 29.97 mm and matches a 50 × 30 template.
            d.DefaultPageSettings.PaperSize = p ?? t.Paper();
            d.DefaultPageSettings.Landscape = false;
            // Copies stays 1 because the plan entries carry the copy counts, and the cursor prints
            // each copy as its own page.
            d.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0); d.PrinterSettings.Copies = 1;
            // ...sonra öğeleri gerçek yazıcı çözünürlüğüne göre doğrulayın.
            // Mono has no CreateMeasurementGraphics; there the page settings' resolution is used.
            float dpiX, dpiY;
            try { using (var g = d.PrinterSettings.CreateMeasurementGraphics()) { dpiX = g.DpiX; dpiY = g.DpiY; } }
            catch (NotImplementedException) { dpiX = d.DefaultPageSettings.PrinterResolution.X; dpiY = d.DefaultPageSettings.PrinterResolution.Y; }
            // The plan is checked against the template and the measured resolution before the
            // document is returned, so problems surface before printing starts.
            plan.ValidateRenderable(t, dpiX, dpiY);
            var cursor = new ProductLabelBatchCursor(plan);
            // Resetting the cursor on BeginPrint makes a second print of the same document start
            // again from the first label.
            d.BeginPrint += (s, e) => cursor.Reset();
            // The page size is checked again on each page, with a wider 1.5 mm tolerance, because
            // the driver may still alter the chosen paper.
            d.PrintPage += (s, e) =>
            {
                // Sürücü sayfa ölçüsünü etiketten 1,5 mm'den fazla saptırırsa baskıyı durdurun.
                if (Math.Abs((decimal)e.PageBounds.Width * 25.4m / 100m - t.Width) > 1.5m || Math.Abs((decimal)e.PageBounds.Height * 25.4m / 100m - t.Height) > 1.5m)
                    throw new ArgumentException("Yazıcı sürücüsü seçilen etiket ölçüsünü değiştirdi. Sürücü kağıt ayarını etiket ölçüsüyle eşleştirin.");
                // Sürücünün basılamayan kenar kaymasını geri alarak çizimi kağıdın köşesine hizalayın.
                var g2 = e.Graphics;
                // Saving and restoring the state keeps the unit and transforms set here and in
                // Draw from carrying over to the next page.
                var st = g2.Save();
                try
                {
                    g2.PageUnit = GraphicsUnit.Millimeter;
                    // HardMargin is in hundredths of an inch. It becomes millimetres here, which
                    // Draw's world scale turns into the page's points.
                    g2.TranslateTransform(-e.PageSettings.HardMarginX * 25.4f / 100f, -e.PageSettings.HardMarginY * 25.4f / 100f);
                    Draw(g2, t, cursor.Current, GraphicsUnit.Point);
                    cursor.Advance();
                    // The cursor advances after each page, and HasMorePages tells the print loop
                    // whether another label follows.
                    e.HasMorePages = cursor.HasMore;
                }
                finally { g2.Restore(st); }
            };
            // If any step before this throws, the document is disposed. Otherwise the caller owns
            // it.
            return d;
        }
        catch { d.Dispose(); throw; }
    }
}
