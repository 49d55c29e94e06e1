/// <summary>The item and quantity that a scanned barcode stands for.</summary>
public sealed class ScannedItem{public string Item;public decimal Qty;[Newtonsoft.Json.JsonIgnore,System.Web.Script.Serialization.ScriptIgnore]public decimal Quantity{get{return Qty;}}}
