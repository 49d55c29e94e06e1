using System;

/// <summary>
/// One movement of money on a cash box, bank or POS account, read from an entry that posts to it:
/// "Para girişi" / "Para çıkışı", or "Transfer girişi" / "Transfer çıkışı" between cash and bank.
/// </summary>
public class FinanceMovement
{
    public string Id, Account, Type, Note;
    public DateTime Date;
    public decimal Amount;
    public bool Cancelled;
}
