/*
 * Holds one fixed asset's account codes, cost, acquisition date, start month and month count.
 */
using System;

public class FixedAssetCard
{
    public string Id, Name, AssetAccount, AccumulatedAccount, ExpenseAccount, OffsetAccount, Party, Center, AcquisitionVoucher;
    public DateTime Acquired, StartMonth; public decimal Cost; public int Months; public bool Cancelled;
}
