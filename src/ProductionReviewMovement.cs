/// <summary>One stock movement that a production completion or cancellation makes, as the review shows it.</summary>
public class ProductionReviewMovement { public string Kind, Item, Name, Unit, From, To, Trace; public decimal Qty; }
/// <summary>The stock of one item in one depot before and after a reviewed production change.</summary>
public class ProductionReviewStock { public string Item, Name, Unit, Depot; public decimal Before, After; public decimal Delta { get { return After - Before; } } }
