/*
 * Paints a navy header tool strip with a hand-drawn account button, defines cart draft types, and
 * prepares administrator card imports for review. HeaderChromeRenderer replaces rendering only for
 * the top-level strip and leaves drop-down menus to the base renderer. ImportReview.Prepare
 * validates the import table and column map, applies them to build a candidate data set, and
 * stores hashes of both the current and the candidate data. Matches later recomputes those hashes
 * and returns true only when the data, the candidate and the role are all unchanged.
 * ImportTemplates supplies semicolon-separated header lines for both import kinds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

internal class HeaderChromeRenderer : ToolStripProfessionalRenderer
{
    static readonly Color Navy = Color.FromArgb(30, 40, 61);
    public readonly string PrimaryText, SecondaryText;
    public HeaderChromeRenderer(string primary, string secondary) { PrimaryText = primary; SecondaryText = secondary; }
    /// <summary>
    /// On the top strip the border is skipped and the background becomes solid navy, while
    /// drop-down menus keep standard rendering.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { if (e.ToolStrip is ToolStripDropDown) base.OnRenderToolStripBorder(e); }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    { if (e.ToolStrip is ToolStripDropDown) base.OnRenderToolStripBackground(e); else e.Graphics.Clear(Navy); }

    /// <summary>
    /// Draws the whole button by hand: a 40-pixel circle with a fixed glyph, two lines of text and
    /// a chevron. Clear(Navy) runs first so that no default button background shows through.
    /// </summary>
    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Navy);

        int iconSize = 40;
        // Centers the circle vertically; for example, a 48-pixel item gives y=4, and items up to
        // 43 pixels high pin it at 1.
        int iconY = Math.Max(1, (e.Item.Height - iconSize) / 2);
        Rectangle icon = new Rectangle(3, iconY, iconSize, iconSize);
        using (SolidBrush iconBack = new SolidBrush(Color.FromArgb(49, 73, 108)))
            graphics.FillEllipse(iconBack, icon);
        using (Font glyph = new Font("Segoe UI", 14, FontStyle.Bold))
            TextRenderer.DrawText(graphics, "AC", glyph, icon, Color.FromArgb(139, 221, 210),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        int textX = 56, arrowWidth = 28;
        // Text starts right of the circle at x=56 and stops before a 28-pixel arrow area; for
        // example, a 260-pixel item leaves 260-56-28-1=175 pixels, with a floor of 20.
        int textWidth = Math.Max(20, e.Item.Width - textX - arrowWidth - 1);
        // The two text lines (22 and 17 pixels high, starting 23 apart) form a 40-pixel block
        // centered the same way as the icon.
        int textY = Math.Max(0, (e.Item.Height - 40) / 2);
        using (Font primaryFont = new Font("Segoe UI", 11, FontStyle.Bold))
            TextRenderer.DrawText(graphics, PrimaryText, primaryFont, new Rectangle(textX, textY, textWidth, 22),
                Color.FromArgb(247, 249, 254), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        using (Font secondaryFont = new Font("Segoe UI", 9))
            TextRenderer.DrawText(graphics, SecondaryText, secondaryFont, new Rectangle(textX, textY + 23, textWidth, 17),
                Color.FromArgb(162, 180, 209), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

        // The chevron is two strokes meeting 15 pixels from the right edge and 3 pixels below the
        // vertical middle.
        int arrowX = e.Item.Width - 15, arrowY = e.Item.Height / 2;
        using (Pen arrow = new Pen(Color.FromArgb(225, 232, 245), 1.7f))
        {
            graphics.DrawLine(arrow, arrowX - 5, arrowY - 2, arrowX, arrowY + 3);
            graphics.DrawLine(arrow, arrowX, arrowY + 3, arrowX + 5, arrowY - 2);
        }
    }

    /// <summary>
    /// Text and arrows are drawn only inside drop-downs, because the header button's own text and
    /// chevron come from OnRenderDropDownButtonBackground.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    { if (e.ToolStrip is ToolStripDropDown) base.OnRenderItemText(e); }
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    { if (e.Item.Owner is ToolStripDropDown) base.OnRenderArrow(e); }
}
public class CartLine { public TraceSelection Tracking; public string Item { get; set; } public decimal Qty { get; set; } public decimal Price { get; set; } public decimal VatRate { get; set; } public bool TaxIncluded { get; set; } }
public class CartDraft { public string Id { get; set; } public DateTime Date { get; set; } public decimal Discount { get; set; } public List<CartLine> Lines { get; set; } }

public sealed class ImportReview
{
    public BusinessData Candidate;
    public List<ItemCard> Items = new List<ItemCard>();
    public List<PartyCard> Parties = new List<PartyCard>();
    public bool Products;
    public string Culture, Role;
    public int Count;
    string sourceHash, candidateHash;

    /// <summary>
    /// Throws at the first failed check, so a review is returned only when every data row yields
    /// exactly one new card.
    /// </summary>
    public static ImportReview Prepare(BusinessData current, ImportTable table, Dictionary<string, int> map,
        bool products, CultureInfo culture, string role)
    {
        if (role != "Yönetici") throw new UnauthorizedAccessException("Kart aktarımı yönetici yetkisi gerektirir.");
        if (current == null || table == null || map == null || culture == null) throw new ArgumentException("İşletme, dosya, sütun eşleştirmesi ve sayı biçimi gerekli.");
        if (culture.Name != "tr-TR" && culture.Name != "en-US") throw new ArgumentException("Aktarım sayı biçimi Türkçe veya uluslararası olmalı.");
        // Rows include the header, so 2 to 10001 rows means 1 to 10000 data rows; a row may be
        // shorter than the headers but not longer.
        if (table.Rows == null || table.Rows.Count < 2 || table.Rows.Count > 10001 || table.Headers.Length == 0 || table.Headers.Length > 100 || table.Rows.Any(x => x == null || x.Length > table.Headers.Length)) throw new ArgumentException("Başlık ve en az bir geçerli veri satırı gerekli; 10000 satır sınırı vardır.");
        string[] required = products ? new[] { "Ad", "Barkod" } : new[] { "Ad" };
        foreach (var name in required) if (!map.TryGetValue(name, out int index) || index < 0 || index >= table.Headers.Length) throw new ArgumentException(name + " sütunu eşleştirilmeli.");
        // -1 marks an unmapped column, and any other value outside the header range is rejected.
        if (map.Values.Any(x => x < -1 || x >= table.Headers.Length)) throw new ArgumentException("Sütun eşleştirmesi dosya başlıklarıyla uyuşmuyor.");
        // The map is passed as a new dictionary, so changes made to it during Apply do not reach
        // the caller's map.
        var result = ImportEngine.Apply(current, WireJson.Clone(table), new Dictionary<string, int>(map), products, culture);
        BusinessServer.ValidateChange(current, result, role);
        var review = new ImportReview { Candidate = result, Products = products, Culture = culture.Name, Role = role, sourceHash = WireJson.Hash(WireJson.Encode(current)), candidateHash = WireJson.Hash(WireJson.Encode(result)) };
        // New cards are those whose Id is absent from the current data; for example, 5 data rows
        // must yield exactly 5 new items (or parties), or the count check below throws.
        review.Items = result.Items.Where(x => !current.Items.Any(y => y.Id == x.Id)).Select(WireJson.Clone).ToList();
        review.Parties = result.Parties.Where(x => !current.Parties.Any(y => y.Id == x.Id)).Select(WireJson.Clone).ToList();
        review.Count = products ? review.Items.Count : review.Parties.Count;
        if (review.Count != table.Rows.Count - 1) throw new ArgumentException("Aktarılan kart sayısı kaynak satırlarıyla uyuşmuyor.");
        return review;
    }

    /// <summary>
    /// Hashes are recomputed from the encoded forms on each call, so any edit to the data or
    /// candidate that changes its encoding, or a different role, gives false.
    /// </summary>
    public bool Matches(BusinessData data, string role)
    {
        return data != null && Candidate != null && Role == role && sourceHash == WireJson.Hash(WireJson.Encode(data))
            && candidateHash == WireJson.Hash(WireJson.Encode(Candidate));
    }
}

public static class ImportTemplates
{
    /// <summary>
    /// The header names include the columns Prepare requires: Ad for both kinds, plus Barkod for
    /// products.
    /// </summary>
    public static string Csv(bool products)
    {
        return products ? "Ad;Barkod;Fiyat;Açılış stok;KDV;KDV dahil;Birim;Kategori\r\n" :
            "Ad;Tür;Telefon;E-posta;Vergi no;Adres\r\n";
    }
}
