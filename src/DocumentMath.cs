using System;

/// <summary>
/// The totals of one amount after a percent discount and VAT: with included set the amount already holds VAT.
/// Subtotal is the amount without VAT before the discount.
/// </summary>
public sealed class DocumentMath
{
    public readonly decimal Subtotal, Discount, Vat, Total;
    public DocumentMath(decimal amount, decimal vatRate, decimal discountPercent, bool included)
    {
        if (amount < 0) throw new ArgumentException("Tutar negatif olamaz.");
        if (vatRate < 0 || vatRate > 100 || discountPercent < 0 || discountPercent > 100) throw new ArgumentException("Oranlar 0–100 arasında olmalıdır.");
        Subtotal = included ? Math.Round(amount * 100m / (100m + vatRate), 2, MidpointRounding.AwayFromZero) : Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        Discount = Math.Round(Subtotal * discountPercent / 100m, 2, MidpointRounding.AwayFromZero);
        Vat = Math.Round((Subtotal - Discount) * vatRate / 100m, 2, MidpointRounding.AwayFromZero);
        Total = Subtotal - Discount + Vat;
    }
}
/// <summary>Rates kept in one form: two decimal places, rounded half away from zero, within 0–100.</summary>
public static class CanonicalDecimal
{
    public static decimal Rate2(decimal rate)
    {
        var r = Math.Round(rate, 2, MidpointRounding.AwayFromZero);
        if (r < 0 || r > 100) throw new ArgumentException("Oran 0–100 arasında olmalıdır.");
        return r;
    }
}
