/// <summary>The item behind a stock line of the annual review grid; Unit is its stock unit.</summary>
public class SeedItem { public string Unit; }
