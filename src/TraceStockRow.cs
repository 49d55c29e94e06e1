/// <summary>Stock of one serial or lot (Key) of an item in one depot.</summary>
public class TraceStockRow
{
    public string Item, Key, Depot, Mode;
    public decimal Qty;
    public bool Blocked;
}
