using System;

/// <summary>One income or expense (Kind "Gelir" / "Gider") booked on a cash or bank account.</summary>
public class OtherFinanceTransaction { public string Id, Kind, Account, Description; public DateTime Date, RecordedAt; public decimal Amount; }
/// <summary>What the income / expense form sends to the server to record.</summary>
public class OtherFinanceInput { public string Kind, Account, AccountId, Description; public DateTime DocumentDate; public decimal Amount; }
