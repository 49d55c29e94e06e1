/// <summary>An extra barcode of an item: a pack or another unit holding Factor base units.</summary>
public class ProductBarcode{public string Code,Unit;public decimal Factor=1;}
