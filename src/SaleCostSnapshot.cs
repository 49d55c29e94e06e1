/// <summary>The cost of the goods that a sale line took out of stock, fixed when the sale was recorded.</summary>
public class SaleCostSnapshot { public decimal Amount; }
