/// <summary>
/// Called after a reviewed trade change is applied. Depot transfers are entered by hand and no
/// automatic transfer rule exists in the data model, so an inventory change starts none.
/// </summary>
static class TransferAutomation
{
    public static void RecordIfInventoryDelta(BusinessData data, string user, string note) { }
}
