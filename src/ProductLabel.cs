using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// <summary>One product label from the label page: the printers to choose from, its preview image and its print job.</summary>
public static class ProductLabel
{
    const string DefaultPrinter = "Varsayılan yazıcı";

    public static IEnumerable<string> Printers(IWin32Window owner) { return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList(); }

    public static Image Image(ProductLabelTemplate template, ProductLabelContent item) { return ProductLabelRenderer.Preview(template, item); }

    /// <summary>Prints the template's copy count of the label; "Varsayılan yazıcı" means the system's default printer.</summary>
    public static void Print(IWin32Window owner, ProductLabelTemplate template, ProductLabelContent item)
    {
        var t = WireJson.Clone(template);
        if (string.IsNullOrWhiteSpace(t.Printer) || t.Printer == DefaultPrinter) t.Printer = new PrinterSettings().PrinterName;
        using (PrintDocument document = ProductLabelRenderer.Document(t, item, t.Copies)) document.Print();
    }
}

/// <summary>The label data of every product as a CSV file for a label printer's own program.</summary>
public static class ProductLabelCsv
{
    public static string Day(DateTime local) { return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

    /// <summary>One row a product: name, barcode, today's shelf price with VAT (campaign price while one runs) and unit.</summary>
    public static string Text(IEnumerable<ItemCard> items)
    {
        var b = new StringBuilder();
        b.AppendLine(string.Join(";", new[] { "Ürün", "Barkod", "Fiyat", "Birim" }.Select(CsvFormat.Cell)));
        foreach (ItemCard item in items)
        {
            decimal price = TaxMath.Calculate(MarketManagement.EffectivePrice(item, DateTime.Today), 0, item.VatRate, item.TaxIncluded).Gross;
            b.AppendLine(string.Join(";", new object[] { item.Name, item.Barcode, price.ToString("0.00", CultureInfo.InvariantCulture), item.Unit ?? "Adet" }.Select(CsvFormat.Cell)));
        }
        return b.ToString();
    }
}
