/// <summary>
/// Called after a reviewed trade change is applied. The data model keeps no contract records
/// beside the outside (fason) orders, which their own screens record, so a trade change leaves
/// nothing to record here.
/// </summary>
static class ContractLifecycle
{
    public static void RecordIfContract(BusinessData data, string user, string note) { }
}
