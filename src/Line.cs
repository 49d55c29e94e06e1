/// <summary>One order line chosen for delivery or receipt: its plan line id, item, quantity and price terms.</summary>
public class Line
{
    public string Id, Item;
    public decimal Qty, Price, Discount, VatRate;
    public bool Included;
    public Line(string id, string item, decimal qty, decimal price, decimal discount, decimal vatRate, bool included) { Id = id; Item = item; Qty = qty; Price = price; Discount = discount; VatRate = vatRate; Included = included; }
}
