using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>Shows and prints product labels with ProductLabelRenderer; each print answers the number of labels sent.</summary>
public static class ProductLabelCanvas
{
    /// <summary>A window with the label drawn at printer resolution, fitted to the window.</summary>
    public static Form CreatePreview(ProductLabelTemplate template, ProductLabelContent item)
    {
        var image = ProductLabelRenderer.Preview(template, item);
        var form = new Form { Text = "Etiket önizleme · " + template.Name, Size = new Size(640, 480), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom });
        form.Disposed += (s, e) => image.Dispose();
        return form;
    }
    public static int PrintBatch(ProductLabelTemplate template, string printer, IEnumerable<ProductLabelBatchEntry> entries)
    {
        var t = WireJson.Clone(template); t.Printer = printer; var plan = new ProductLabelBatchPlan(entries);
        var check = plan.Validate(); if (!check.Allowed) throw new System.ArgumentException(check.Message);
        using (var d = ProductLabelRenderer.BatchDocument(t, plan)) d.Print();
        return plan.TotalLabels;
    }
    /// <summary>One shelf price tag for each product.</summary>
    public static int PrintPriceTagBatch(ProductLabelTemplate template, string printer, ProductLabelContent[] items) { return PrintBatch(template, printer, items.Select(x => new ProductLabelBatchEntry { Item = x, Copies = 1 })); }
    /// <summary>Display labels: one for each product, or each distinct product once when <paramref name="distinct"/> is set.</summary>
    public static int PrintDisplayBatch(ProductLabelTemplate template, string printer, ProductLabelContent[] items, bool distinct)
    {
        var list = distinct ? items.Distinct().ToArray() : items;
        return PrintPriceTagBatch(template, printer, list);
    }
}
