using System.Collections.Generic;

/// <summary>
/// The lot or serials chosen for one stock movement. A lot-tracked move names Lot, a serial-tracked move lists Serials;
/// Lines carry the per-serial/lot quantities picked from stock (TrackingType is "Lot" or "Seri").
/// </summary>
public class TraceSelection
{
    public string TrackingType, Lot;
    public List<string> Serials = new List<string>();
    public List<TraceSelectionLine> Lines = new List<TraceSelectionLine>();
}
