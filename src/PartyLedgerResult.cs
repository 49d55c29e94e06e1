using System;
using System.Collections.Generic;

/// <summary>
/// A party's statement for a period: the balance carried in (Opening), each entry with what it
/// debits or credits the party and the running balance, the period's sums and the closing balance.
/// </summary>
public class PartyLedgerResult
{
    public decimal Opening, Debit, Credit, Closing;
    public List<PartyLedgerRow> Rows = new List<PartyLedgerRow>();
}

public class PartyLedgerRow
{
    public Entry Entry;
    public DateTime Date;
    public string Id, Type, Note;
    public decimal Debit, Credit, Balance;
}
