using System;
using System.Collections.Generic;
/// <summary>One day's figures of the business for the home page and the daily report.</summary>
public sealed class DailyOverviewReport{public string Business;public DateTime Day;public decimal Sales,Returns,NetSales,Credit,CashSales,CardSales,CashBalance;public List<DailyCashAccount> CashAccounts=new List<DailyCashAccount>();}
/// <summary>A cash box on the day: opening, in, out, balance and its latest shift.</summary>
public sealed class DailyCashAccount{public string Name;public decimal Opening,In,Out,Balance;public decimal? ShiftExpected,Counted,Difference;public bool ShiftClosed;}
/// <summary>The day that an open daily report tab shows.</summary>
public sealed class DailyPageReference{public DateTime Day;}
