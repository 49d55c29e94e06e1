using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>The label page's names for the template fields; Copies is how many labels of one product a print gives.</summary>
public sealed partial class ProductLabelTemplate
{
    public int Copies = 1;
    [JsonIgnore, ScriptIgnore] public string Barcode { get { return BarcodeType; } set { BarcodeType = value; } }
    [JsonIgnore, ScriptIgnore] public decimal Font { get { return FontSize; } set { FontSize = value; } }
    [JsonIgnore, ScriptIgnore] public bool ShowBusinessName { get { return ShowBusiness; } set { ShowBusiness = value; } }
}

public sealed partial class ProductLabelContent
{
    [JsonIgnore, ScriptIgnore] public string BusinessName { get { return Business; } set { Business = value; } }
}
