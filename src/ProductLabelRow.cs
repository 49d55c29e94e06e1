/// <summary>What a row of a label shows; BarcodeUnitedPricing is a barcode with the price beside it (the 62 x 16 mm shelf tag).</summary>
public enum ProductLabelRowRole { BarcodeUnitedPricing }
/// <summary>One row of a label template.</summary>
public sealed class ProductLabelRow { public ProductLabelRowRole Role; }
