/// <summary>The scale dialog's way in: the connection made for its settings, opened once, then polled by a timer.</summary>
public sealed partial class LiveScaleConnection
{
    readonly LiveScaleSettings settings;
    public LiveScaleConnection() { }
    public LiveScaleConnection(LiveScaleSettings settings) { this.settings = settings; }
    public void Open() { Start(settings); }
    /// <summary>The latest reading, stable or not; an empty reading (no Raw text) before the first line.</summary>
    public LiveScaleReading Poll() { lock (gate) return latest ?? new LiveScaleReading(); }
}
