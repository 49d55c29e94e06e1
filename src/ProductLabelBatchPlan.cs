using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

public sealed class ProductLabelBatchEntry { public ProductLabelContent Item; public int Copies; }

/// <summary>The outcome of a batch check: Allowed, or the message that says what to correct.</summary>
public sealed class ProductLabelBatchCheck { public bool Allowed; public string Message = ""; }

/// <summary>
/// The products of one batch print with their copy counts. Labels are printed entry by entry,
/// each entry's copies one after another, so label i is found by walking the copy counts.
/// </summary>
public sealed class ProductLabelBatchPlan
{
    /// <summary>The template kind of shelf (display) labels, printed by the label canvas.</summary>
    public const string DisplayLabelType = "Raf etiketi";
        public readonly List<ProductLabelBatchEntry> Entries;

    public ProductLabelBatchPlan(IEnumerable<ProductLabelBatchEntry> entries)
    {
        Entries = (entries ?? Enumerable.Empty<ProductLabelBatchEntry>()).ToList();
    }

    public int ProductCount { get { return Entries.Count; } }
    public int TotalCopies { get { return Entries.Sum(e => Math.Max(0, e.Copies)); } }
    public int TotalLabels { get { return TotalCopies; } }

    public ProductLabelContent PageAt(int index)
    {
        if (index < 0) throw new ArgumentOutOfRangeException("index");
        foreach (var e in Entries) { if (index < e.Copies) return e.Item; index -= Math.Max(0, e.Copies); }
        throw new ArgumentOutOfRangeException("index");
    }

    public ProductLabelBatchCheck Validate()
    {
        if (Entries.Count == 0) return new ProductLabelBatchCheck { Message = "Yazdırılacak ürün seçin." };
        if (Entries.Count > 500) return new ProductLabelBatchCheck { Message = "Bir baskıda en çok 500 ürün olabilir." };
        foreach (var e in Entries)
        {
            if (e.Item == null || string.IsNullOrWhiteSpace(e.Item.Name)) return new ProductLabelBatchCheck { Message = "Listede adı olmayan ürün var." };
            if (e.Copies < 1 || e.Copies > 1000) return new ProductLabelBatchCheck { Message = e.Item.Name + ": etiket adedi 1–1000 arasında olmalı." };
        }
        if (TotalLabels > 10000) return new ProductLabelBatchCheck { Message = "Bir baskıda toplam en çok 10.000 etiket olabilir." };
        return new ProductLabelBatchCheck { Allowed = true, Message = ProductCount + " ürün / " + TotalLabels + " etiket yazdırılabilir." };
    }

    /// <summary>
    /// Draws every product once at the printer's resolution, so a label that does not fit (a
    /// barcode too wide, fields too tall) stops the job before any page is printed.
    /// </summary>
    public void ValidateRenderable(ProductLabelTemplate template, float dpiX, float dpiY)
    {
        var check = Validate();
        if (!check.Allowed) throw new ArgumentException(check.Message);
        template.Validate();
        int w = Math.Max(1, (int)Math.Ceiling((double)template.Width / 25.4 * dpiX)), h = Math.Max(1, (int)Math.Ceiling((double)template.Height / 25.4 * dpiY));
        using (var bitmap = new Bitmap(w, h))
        {
            bitmap.SetResolution(dpiX, dpiY);
            foreach (var e in Entries)
                try { using (var g = Graphics.FromImage(bitmap)) ProductLabelRenderer.Draw(g, template, e.Item); }
                catch (ArgumentException ex) { throw new ArgumentException(e.Item.Name + ": " + ex.Message); }
        }
    }
}

/// <summary>Walks a plan label by label while a document prints.</summary>
public sealed class ProductLabelBatchCursor
{
    readonly ProductLabelBatchPlan plan; int index;
    public ProductLabelBatchCursor(ProductLabelBatchPlan plan) { this.plan = plan; }
    public void Reset() { index = 0; }
    public ProductLabelContent Current { get { return plan.PageAt(index); } }
    public void Advance() { index++; }
    public bool HasMore { get { return index < plan.TotalLabels; } }
}
