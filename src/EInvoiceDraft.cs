using System;
using System.Collections.Generic;

/// <summary>
/// The frozen content of an e-document draft (EDocumentRecord.Snapshot): the lines of the source
/// sale or return as they were posted, with their net, VAT and gross amounts and the totals.
/// </summary>
public sealed class EInvoiceDraft
{
    public string Kind, SourceType, Source, Party;
    public DateTime Date;
    public string Currency = "TRY";
    public List<EInvoiceDraftLine> Lines = new List<EInvoiceDraftLine>();
    public decimal Net, Vat, Gross;
}

public sealed class EInvoiceDraftLine
{
    public string Entry, Item, Name, Unit;
    public decimal Qty, UnitPrice, Discount, VatRate, Net, Vat, Gross;
}
