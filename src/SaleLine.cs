/// <summary>One line of a sale from the machine (touch) till: the item, the depot it leaves, quantity, price and its serial / lot.</summary>
public sealed class SaleLine { public string ItemId, Warehouse; public decimal Quantity, Price; public TraceSelection Trace; }
