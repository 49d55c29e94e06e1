/// <summary>One item and quantity that a purchase request is asked for (from a material plan's shortage).</summary>
public class LinkedPurchaseRequest
{
    public string Item;
    public decimal Qty;
    public LinkedPurchaseRequest(string item, decimal qty) { Item = item; Qty = qty; }
}
