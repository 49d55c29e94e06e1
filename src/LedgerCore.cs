/*
 * Defines ledger accounts, journal vouchers with their lines, and flat book rows holding native
 * and converted amounts.
 */
using System;
using System.Collections.Generic;

public class LedgerAccount { public string Id, Name, Class; }
/// <summary>
/// TryDebit and TryCredit multiply by Rate and round to 2 decimals away from zero; for example, a
/// Debit of 3.335 at Rate 1 gives 3.34.
/// </summary>
public class JournalLine { public string Account, Party, Center, Currency = "TRY"; public decimal Debit, Credit, Rate = 1m; public decimal TryDebit => Math.Round(Debit * Rate, 2, MidpointRounding.AwayFromZero); public decimal TryCredit => Math.Round(Credit * Rate, 2, MidpointRounding.AwayFromZero); }
/// <summary>
/// AssetPeriod starts at -1, and Lines is created empty so lines can be added without a null check.
/// </summary>
public class JournalVoucher { public string Id, Number, Note, CreatedBy, CashShift, Asset, OutsideOrder, OutsideBatch, SupplierReference; public DateTime Date, CreatedUtc; public bool Cancelled; public int AssetPeriod = -1; public List<JournalLine> Lines = new List<JournalLine>(); }
public class BookRow
{
    public string Source, Number, Account, Party, Center, Currency, Note; public DateTime Date;
    public decimal Debit, Credit, NativeDebit, NativeCredit, Rate;
}
