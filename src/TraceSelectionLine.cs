/// <summary>One serial or lot picked for a document line, with its quantity and where it lies.</summary>
public class TraceSelectionLine
{
    public string SerialNo, LotNo, Dimensions, Shelf;
    public decimal Qty;
}
