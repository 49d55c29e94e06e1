using System;

/// <summary>
/// One document in the delivery queue. Provider/ProviderId and DraftId/Document are the two names
/// that the pages read for the same values. States: Queued, Sending, Unknown, Pending, Accepted,
/// Rejected, Withdrawn; CancelState: None, Sending, Unknown, Pending, Cancelled, Rejected.
/// </summary>
public sealed class EDeliveryRecord
{
    public string Id, DraftId, Kind, Provider, IdempotencyKey, CancellationKey, RemoteId, State = "Queued", CancelState = "None", UnsignedHash, ArchiveHash, Message;
    public DateTime CreatedUtc, UpdatedUtc;
    /// <summary>The provider's original file, only where a server hands it to a client; the store keeps it encrypted.</summary>
    public string OriginalBase64;
    [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string ProviderId { get { return Provider; } }
    [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Document { get { return DraftId; } }
    [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string OriginalHash { get { return ArchiveHash; } }
}

/// <summary>A provider's answer: the state it reports, its id for the document and its message.</summary>
public sealed class EDeliveryResult
{
    public string State, RemoteId, Message;
}

/// <summary>What the server tells the delivery pages: the providers it has adapters for, a note and the queue.</summary>
public sealed class EDeliveryServiceInfo
{
    public string[] Providers = new string[0];
    public string Note;
    public EDeliveryRecord[] Records = new EDeliveryRecord[0];
}

/// <summary>A refusal of the delivery flow whose message is meant for the user.</summary>
public sealed class EDeliveryServiceException : Exception
{
    public EDeliveryServiceException(string message) : base(message) { }
    public static EDeliveryServiceException Of(string message) { return new EDeliveryServiceException(message); }
}
