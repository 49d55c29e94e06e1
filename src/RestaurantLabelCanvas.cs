using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>The content of a restaurant (food) label; LabelType is the template kind that prints it.</summary>
public sealed class RestaurantLabelContent
{
    public const string LabelType = "Restoran";
    public ProductLabelContent Item;
}
/// <summary>Shows and prints restaurant labels through the product label drawing.</summary>
public static class RestaurantLabelCanvas
{
    public static Form CreatePreview(ProductLabelTemplate template, RestaurantLabelContent content) { return ProductLabelCanvas.CreatePreview(template, content.Item); }
    public static int PrintBatch(ProductLabelTemplate template, string printer, ProductLabelBatchEntry[] entries) { return ProductLabelCanvas.PrintBatch(template, printer, entries); }
}
