/// <summary>The tracking mode of the item cards by id (BusinessData.ItemTrackings): reading gives the card's mode, writing sets it.</summary>
public sealed class ItemTrackingMap
{
    readonly BusinessData data;
    public ItemTrackingMap(BusinessData data) { this.data = data; }
    public string this[string item] { get { return data.TrackingMode(item); } set { data.SetTracking(item, value); } }
}
