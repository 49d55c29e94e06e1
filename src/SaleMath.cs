/*
 * Holds sale arithmetic, the product and basket-row shapes used at checkout, and per-unit quantity
 * precision. Total rounds the subtotal to 2 places away from zero, then subtracts the percentage
 * discount, also rounded. For example, 10.005 with 15% becomes 10.01 minus 1.50, which gives 8.51.
 * Change throws when payment is short.
 */
using System; public static class SaleMath{public static decimal Total(decimal subtotal,decimal discount){if(subtotal<0||discount<0||discount>100)throw new ArgumentException();subtotal=Math.Round(subtotal,2,MidpointRounding.AwayFromZero);return subtotal-Math.Round(subtotal*discount/100,2,MidpointRounding.AwayFromZero);}public static decimal Change(decimal due,decimal paid){if(paid<due)throw new ArgumentException("Ödeme yetersiz.");return paid-due;}}
partial class Product{public string Id,Code,Name;public decimal Price,VatRate;public bool TaxIncluded;public decimal Stock;public Product(string c,string n,decimal p,decimal s){Code=c;Name=n;Price=p;Stock=s;}}
/// <summary>
/// Price is 0 without a product. Batch and SerialLot are null when there is no tracking, and
/// SerialLot is also null when there are no serials.
/// </summary>
class BasketRow{public Product Product;public TraceSelection Tracking;public decimal Qty;
/// <summary>The item card of the row's product; Batch and SerialLot read the lot and the serials of its tracking.</summary>
public ItemCard Item=>Product==null?null:new ItemCard{Id=Product.Id,Name=Product.Name,Barcode=Product.Code,Price=Product.Price,VatRate=Product.VatRate,TaxIncluded=Product.TaxIncluded};public decimal Price=>Product==null?0m:Product.Price;public TraceSelection Trace=>Tracking;public string Batch=>Tracking==null?null:Tracking.Lot;public string SerialLot=>Tracking==null||Tracking.Serials==null?null:string.Join(", ",Tracking.Serials);}
/// <summary>
/// Only a unit equal to "kg", ignoring case and surrounding spaces, gets 3 decimal places. Every
/// other unit, including null, gets 2.
/// </summary>
public static class QuantityRules{public static int Places(string unit){return string.Equals((unit ?? "").Trim(),"kg",StringComparison.OrdinalIgnoreCase)?3:2;}
/// <summary>
/// Valid is false when the value has more places than the unit allows. For example, 1.2345 kg is
/// invalid while 1.234 kg is valid.
/// </summary>
public static bool Valid(decimal value,string unit){return value==Math.Round(value,Places(unit));}public static decimal Step(string unit){return Places(unit)==3?0.001m:0.01m;}
/// <summary>
/// Sets the field's decimal places and its step from the same rule, so typed and stepped values
/// both stay valid.
/// </summary>
public static void Configure(System.Windows.Forms.NumericUpDown field,string unit){field.DecimalPlaces=Places(unit);field.Increment=Step(unit);}
public static string Format(string unit){return Places(unit)==3?"0.000":"0.00";}public static System.Globalization.CultureInfo Culture{get{return System.Globalization.CultureInfo.CurrentCulture;}}}
public sealed class QuickProductChoice{public string Item,Image;}
