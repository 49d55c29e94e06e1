/// <summary>A cash box, bank account or POS account of the business; Kind is "Kasa", "Banka" or "POS".
/// Balance is the opening balance, which the account pages also read as Regular; Currency and Rate are what a voucher line on it starts with.</summary>
public class FinanceCard { public string Id, Name, Kind, Detail, Currency = "TRY"; public decimal Balance, Rate = 1m; [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal Regular { get { return Balance; } } }
/// <summary>
/// A cashier's shift on one cash box: opened with a counted float, closed with the counted cash.
/// Expected is fixed when the shift closes; while open it is worked out from the entries.
/// </summary>
public class CashShift
{
    public string Id, Name, CardId, Note; public decimal Opening, Expected, Counted; public bool Closed;
    /// <summary>The cash box of the shift, under the name the finance pages read.</summary>
    [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string CashAccount { get { return CardId; } }
}
