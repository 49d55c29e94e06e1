using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>
/// A sale (Satış) or purchase (Alış) document as the document screen sends it and as SaveDocument
/// returns it: Total is the net of the lines, GrossTotal net plus VAT.
/// </summary>
public class DocumentRecord
{
    public string Id, Type, Number, Party, Depot, Note;
    public DateTime Date;
    public List<DocumentLine> Lines = new List<DocumentLine>();
    public decimal Total, GrossTotal;
}

/// <summary>Net amount and VAT of one line or of a whole document.</summary>
public class DocTotal { public decimal Net, Vat; }

/// <summary>
/// One line of a document. Discount is a rate in percent and is taken from the unit price before
/// rounding the line. With TaxIncluded the discounted amount already holds the VAT and is split into
/// net and VAT, otherwise VAT is added on top. Amounts round to 2 decimals away from zero:
/// 3 × 100 at 10 % discount and 20 % VAT gives net 270.00, VAT 54.00, total 324.00; included it gives
/// net 225.00 and VAT 45.00.
/// </summary>
public class DocumentLine
{
    public string Item;
    public decimal Qty, Price, Discount, VatRate;
    public bool TaxIncluded;
    public TraceSelection Tracking;
    [JsonIgnore, ScriptIgnore] public DocTotal Tax
    {
        get
        {
            decimal amount = Math.Round(Qty * Math.Round(Price * (100 - Discount) / 100, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
            decimal net = TaxIncluded ? Math.Round(amount / (1 + VatRate / 100), 2, MidpointRounding.AwayFromZero) : amount;
            return new DocTotal { Net = net, Vat = TaxIncluded ? amount - net : Math.Round(amount * VatRate / 100, 2, MidpointRounding.AwayFromZero) };
        }
    }
    [JsonIgnore, ScriptIgnore] public decimal Total { get { var t = Tax; return t.Net + t.Vat; } }
}

/// <summary>
/// One row of the document history list. OriginalGross is the document as saved, ActiveGross what
/// is left after returns and cancellations, Open what is still unpaid.
/// </summary>
public class DocumentListItem
{
    public string Key, Type, Number, Party, PartyName;
    public DateTime Date;
    public decimal OriginalGross, ActiveGross, Open;
    public bool Cancelled;
}
