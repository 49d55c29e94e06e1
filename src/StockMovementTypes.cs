/// <summary>The kinds of stock movement entries.</summary>
public static class StockMovementTypes{public const string Opening="Açılış";}
