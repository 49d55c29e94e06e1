using System;
using System.Reflection;

/// <summary>
/// The texts and switches of the printed sale receipt. A new instance holds the defaults; an empty
/// business name means the business record's name.
/// </summary>
public sealed class RetailReceiptOptions
{
    public string BusinessName = "", SaleTitle = "SATIŞ FİŞİ", DateLabel = "TARİH", TimeLabel = "SAAT", ReceiptNumberLabel = "FİŞ NO", ProductCountLabel = "ÜRÜN ÖZETİ";
    public string SubtotalLabel = "ARA TOPLAM", DiscountLabel = "TOPLAM İNDİRİM", TaxBaseLabel = "KDV MATRAHI", VatLabel = "KDV TUTARI", GrandTotalLabel = "GENEL TOPLAM";
    public string PaymentLabel = "ÖDENEN", CreditLabel = "CARİ BAKİYE", CustomerLabel = "MÜŞTERİ", Thanks = "Teşekkür ederiz", Notice = "İade için bu fiş gereklidir", Website = "";
    public int BusinessNameScale = 2;
    public bool ShowAddress, ShowTaxOffice, ShowTaxNumber, ShowCustomer;

    public static RetailReceiptOptions Defaults() { return new RetailReceiptOptions(); }

    /// <summary>A trimmed copy; throws when the name scale is outside 1–3 or a text is longer than 100 characters.</summary>
    public RetailReceiptOptions Checked()
    {
        if (BusinessNameScale < 1 || BusinessNameScale > 3) throw new ArgumentException("İşyeri adı büyüklüğü 1–3 olmalı.");
        var copy = (RetailReceiptOptions)MemberwiseClone();
        foreach (FieldInfo f in typeof(RetailReceiptOptions).GetFields())
        {
            if (f.FieldType != typeof(string)) continue;
            string value = ((string)f.GetValue(copy) ?? "").Trim();
            if (value.Length > 100) throw new ArgumentException("Fiş yazıları en çok 100 karakter olabilir.");
            f.SetValue(copy, value);
        }
        return copy;
    }
}
