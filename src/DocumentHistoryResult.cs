using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The history of one sale or purchase document: its amounts and every event that touched it
/// (the document, returns, payments and advances set against it, refunds, cancellations).
/// </summary>
public class DocumentHistoryResult : DocumentListItem
{
    public string Kind;
    public decimal Returned, Allocated, Refunded;
    public List<DocumentHistoryEvent> Events = new List<DocumentHistoryEvent>();
    /// <summary>A stored UTC time shown as local time; other times are shown as stored.</summary>
    public static DateTime Local(DateTime value) { return value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value; }
    /// <summary>The plain text of the history, for the document window.</summary>
    public string Text()
    {
        return Kind + " " + Number + "\r\nTarih: " + Local(Date).ToString("dd.MM.yyyy") + "\r\nCari: " + PartyName + "\r\nDurum: " + (Cancelled ? "İptal" : "Kayıtlı")
            + "\r\nİlk belge: " + OriginalGross.ToString("N2") + " TL\r\nEtkin: " + ActiveGross.ToString("N2") + " TL\r\nİade: " + Returned.ToString("N2") + " TL\r\nMahsup: " + Allocated.ToString("N2") + " TL\r\nGeri ödeme: " + Refunded.ToString("N2") + " TL\r\nAçık tutar: " + Open.ToString("N2") + " TL\r\n\r\n"
            + string.Join("\r\n", Events.Select(e => Local(e.Date).ToString("dd.MM.yyyy HH:mm") + "  " + e.Kind + "  " + e.Amount.ToString("N2") + (e.Cancelled ? "  (İptal)" : "")));
    }
}

/// <summary>One event in a document's history. AppliedToDocument is the part of Amount that is set against this document while the event stands.</summary>
public class DocumentHistoryEvent
{
    public string Id, Kind, Source, Actor, Detail;
    public DateTime Date;
    public decimal Amount, AppliedToDocument;
    public bool Cancelled;
}

/// <summary>Kept on a history tab so that the tab can be opened again for the same document.</summary>
public class HistoryPageReference { public string Key; }
