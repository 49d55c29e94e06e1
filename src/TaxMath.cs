using System;
/// <summary>Net, VAT and gross of one amount after a percentage discount.</summary>
public sealed class TaxResult{public decimal Net,Vat,Gross;}
/// <summary>
/// The discount is taken from the rounded amount first (SaleMath.Total). A VAT-included amount is
/// split into base and VAT (150 at 20% gives 125 + 25); otherwise VAT is added to it.
/// </summary>
public static class TaxMath{public static TaxResult Calculate(decimal amount,decimal discount,decimal rate,bool included){if(rate<0||rate>100)throw new ArgumentException("KDV oranı 0–100 arasında olmalı.");decimal a=SaleMath.Total(amount,discount);if(included){decimal net=Math.Round(a*100m/(100m+rate),2,MidpointRounding.AwayFromZero);return new TaxResult{Net=net,Vat=a-net,Gross=a};}decimal vat=Math.Round(a*rate/100m,2,MidpointRounding.AwayFromZero);return new TaxResult{Net=a,Vat=vat,Gross=a+vat};}}
