using System;

/// <summary>
/// A payment (or an advance) set against a sale or purchase document, wholly or in part. Cancelling
/// keeps the record with its reason, so the document's history still shows it.
/// </summary>
public class Settlement
{
    public string Id, Payment, Document, CancelCode, CancelReason;
    public decimal Amount;
    public DateTime Date, CreatedUtc;
    public bool Cancelled;
}
