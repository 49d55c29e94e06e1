using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A weighed-item barcode format: a two-digit prefix, the scale's five-digit product code (PLU)
/// mapped to a stock card, and the quantity digits divided by Divisor (100 gives 01250 → 12.5).
/// </summary>
public sealed class ScaleBarcodeRule
{
    public string Prefix, Name, ProductDigitsMode = "plu5", FixedPlu = "";
    public decimal Divisor = 100;
    public Dictionary<string, string> Products = new Dictionary<string, string>();
}

/// <summary>A decoded weighed-item barcode: the stock card, the quantity and the rule's name.</summary>
public struct ScaleBarcodeScan { public string Code, Kind, Prefix, Plu; public decimal Value; }

public static class ScaleBarcodeScanner
{
    /// <summary>
    /// EAN-13 laid out as PP CCCCC QQQQQ K. Null when scale barcodes are off, the text is not such a
    /// barcode or no rule has its prefix; a wrong check digit or an unmapped code throws.
    /// </summary>
    public static ScaleBarcodeScan? Decode(string barcode, bool enabled, IEnumerable<ScaleBarcodeRule> rules)
    {
        string code = (barcode ?? "").Trim();
        if (!enabled || code.Length != 13 || !code.All(char.IsDigit)) return null;
        ScaleBarcodeRule rule = (rules ?? Enumerable.Empty<ScaleBarcodeRule>()).FirstOrDefault(r => r.Prefix == code.Substring(0, 2));
        if (rule == null) return null;
        if (ProductLabelBarcode.CheckDigit(code.Substring(0, 12)) != code[12] - '0') throw new ArgumentException("Terazi barkodunun kontrol hanesi geçersiz.");
        string plu = string.IsNullOrEmpty(rule.FixedPlu) ? code.Substring(2, 5) : rule.FixedPlu;
        string item;
        if (!rule.Products.TryGetValue(plu, out item)) throw new ArgumentException("Terazi ürün kodu " + plu + " bir stok kartına eşleştirilmemiş.");
        if (rule.Divisor <= 0) throw new ArgumentException("Miktar böleni sıfırdan büyük olmalı.");
        return new ScaleBarcodeScan { Code = item, Kind = rule.Name, Prefix = rule.Prefix, Plu = plu, Value = decimal.Parse(code.Substring(7, 5)) / rule.Divisor };
    }
}
