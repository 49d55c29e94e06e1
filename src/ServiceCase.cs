using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>
/// One technical service job on a service card (CardId): who works on it and where it stands. A
/// card can have several cases over time; the newest by ReceivedUtc is its current one.
/// </summary>
public class ServiceCase
{
    public string Id = "SRV-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
    public string CardId, Technician, TechnicianUserId, Status = "Kabul edildi";
    public DateTime ReceivedUtc = BusinessData.UtcNow();
    public List<ServiceQuote> Quotes = new List<ServiceQuote>();
    public List<ServiceEvent> History = new List<ServiceEvent>();
    public List<ServicePhoto> Photos = new List<ServicePhoto>();
    public string DeliveredTo;
    public DateTime DeliveredUtc;
    public int WarrantyMonths;
    /// <summary>The card id under the name the card status check reads.</summary>
    [JsonIgnore, ScriptIgnore] public string Card { get { return CardId; } }
}

/// <summary>A priced offer for a service case; Approved with who approved it and through which channel.</summary>
public class ServiceQuote { public string Id, CustomerName, Channel, Note; public int Version; public List<DocumentLine> Lines = new List<DocumentLine>(); public bool Approved; public DateTime CreatedUtc, ApprovedUtc; }
/// <summary>One line of a service case's history: what was done (Kind), the state after it, a note and who did it.</summary>
public class ServiceEvent { public DateTime Utc; public string Kind, State, Note, Actor; }
/// <summary>A photo of the device, kept as Base64 image bytes.</summary>
public class ServicePhoto { public DateTime Utc; public string Base64; }
