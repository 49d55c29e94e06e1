using System;

/// <summary>A test provider's answer to Submit or Find: its id for the payload, the state and the time it answered.</summary>
public sealed class EInvoiceReceipt
{
    public string Key, RemoteId, State, Message;
    public DateTime Utc;
}
