using System;

/// <summary>A quality decision on one serial or lot of an item: blocked (quarantine) or released, with its reason.</summary>
public class StockQualityEvent
{
    public string Item, Key, Reason, Actor;
    public DateTime Date;
    public bool Blocked;
    /// <summary>The time of the decision (stored in UTC) under the name the tracking page reads.</summary>
    [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public DateTime Utc { get { return Date; } }
}
