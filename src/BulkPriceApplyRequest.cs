/// <summary>
/// A bulk price change sent to the server: the category and brand filter, the rate, and the count
/// and totals of the preview, so the server refuses it when its data no longer gives the same.
/// </summary>
public sealed class BulkPriceApplyRequest { public string Category, Brand; public decimal Rate, ExpectedOldTotal, ExpectedNewTotal; public int ExpectedCount; }
