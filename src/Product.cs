/// <summary>The sale screen's product: Code holds the barcode; Unit is the item card's unit.</summary>
partial class Product {
    public string Unit;
    public string Barcode { get { return Code; } }
    public bool Like(string query) { return PrefixSearch.Matches(Code + " " + Name, query); }
}
