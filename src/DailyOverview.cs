using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>One cash box on the day as the daily report page lists it.</summary>
public sealed class DailyOverviewCash { public string Account; public decimal Opening, CashIn, CashOut, Balance, Expected, Counted, Difference; public bool Opened; }

/// <summary>
/// One day of the business for the home page cards and the daily report: sales and returns of the
/// day, how the day's sales were paid (cash, card, left on account), and each cash box's movement.
/// Only managers and accounting see it.
/// </summary>
public sealed class DailyOverview
{
    public DailyOverviewReport Report;
    public List<DailyOverviewCash> Cash = new List<DailyOverviewCash>();
    /// <summary>Width of the privacy (show / hide amounts) button of the home summary.</summary>
    public const int PrivacyButtonWidth = 174;
    const int CardRowHeight = 82;
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static bool Allowed(string role) { return role == "Yönetici" || role == "Muhasebe"; }
    /// <summary>Four cards a row, two below the breakpoint.</summary>
    public static int Columns(int width, int breakpoint) { return width < breakpoint ? 2 : 4; }
    public static int CardsHeight(int width, int breakpoint) { return CardRowHeight * (4 / Columns(width, breakpoint)); }

    /// <summary>The day with its cash boxes (the caller has checked the role).</summary>
    public static DailyOverview Build(BusinessData data, DateTime day)
    {
        var report = Compute(data, day);
        var o = new DailyOverview { Report = report };
        foreach (var a in report.CashAccounts)
            o.Cash.Add(new DailyOverviewCash { Account = a.Name, Opening = a.Opening, CashIn = a.In, CashOut = a.Out, Balance = a.Balance, Opened = a.ShiftExpected.HasValue && !a.ShiftClosed, Expected = a.ShiftExpected ?? 0m, Counted = a.Counted ?? 0m, Difference = a.Difference ?? 0m });
        return o;
    }
    /// <summary>The day's report for a role; a day after tomorrow is refused.</summary>
    public static DailyOverviewReport Build(BusinessData data, DateTime day, string role, DateTime today)
    {
        if (!Allowed(role)) throw new UnauthorizedAccessException("Günlük işletme özeti yönetici veya muhasebe yetkisi gerektirir.");
        if (day.Date > today.Date.AddDays(1)) throw new ArgumentException("Gelecek tarihli rapor açılmaz; en fazla sistem tarihinden bir gün sonrası seçilebilir.");
        return Compute(data, day);
    }

    static DailyOverviewReport Compute(BusinessData data, DateTime day)
    {
        DateTime d = day.Date;
        var live = data.Entries.Where(e => !e.Cancelled).ToList();
        Func<Entry, bool> today = e => BusinessData.BusinessDay(e.Date) == d;
        var r = new DailyOverviewReport { Business = data.Business, Day = d };
        var sales = live.Where(e => e.Type == "Satış" && today(e)).ToList();
        r.Sales = sales.Sum(e => e.Amount);
        r.Returns = live.Where(e => e.Type == "Satış iadesi" && today(e)).Sum(e => e.Amount);
        r.NetSales = r.Sales - r.Returns;
        // Payments count toward the day's sales when they belong to the same sale (group).
        foreach (var sale in sales.GroupBy(e => data.DocumentKey(e)))
        {
            var paid = live.Where(e => !string.IsNullOrEmpty(e.Group) && e.Group == sale.Key).ToList();
            decimal cash = paid.Where(e => e.Type == "Tahsilat").Sum(e => e.Amount), card = paid.Where(e => e.Type == "Kart tahsilatı").Sum(e => e.Amount);
            r.CashSales += cash; r.CardSales += card;
            decimal returned = live.Where(e => e.Type == "Satış iadesi" && sale.Any(x => x.Id == e.ReturnOf)).Sum(e => e.Amount);
            r.Credit += Math.Max(0m, sale.Sum(e => e.Amount) - cash - card - returned);
        }
        foreach (var box in data.FinanceCards.Where(c => c.Kind == "Kasa"))
        {
            Func<Entry, decimal> net = e => (e.Debit == box.Id ? e.Amount : 0m) - (e.Credit == box.Id ? e.Amount : 0m);
            var a = new DailyCashAccount { Name = box.Id + " | " + box.Name };
            a.Opening = box.Balance + live.Where(e => BusinessData.BusinessDay(e.Date) < d).Sum(net);
            a.In = live.Where(e => today(e) && e.Debit == box.Id).Sum(e => e.Amount);
            a.Out = live.Where(e => today(e) && e.Credit == box.Id).Sum(e => e.Amount);
            a.Balance = a.Opening + a.In - a.Out;
            var shift = data.CashShifts.LastOrDefault(s => s.CardId == box.Id);
            if (shift != null)
            {
                a.ShiftClosed = shift.Closed;
                a.ShiftExpected = shift.Closed ? shift.Expected : data.ShiftExpected(shift.Id);
                if (shift.Closed) { a.Counted = shift.Counted; a.Difference = shift.Counted - shift.Expected; }
            }
            r.CashAccounts.Add(a);
            r.CashBalance += a.Balance;
        }
        return r;
    }

    /// <summary>The report as plain text for the page, printing and saving.</summary>
    public static string Text(DailyOverviewReport r)
    {
        Func<decimal, string> tl = x => x.ToString("N2", Tr) + " TL";
        var b = new StringBuilder();
        b.AppendLine(r.Business).AppendLine("GÜNLÜK İŞLETME ÖZETİ · " + r.Day.ToString("dd.MM.yyyy dddd", Tr)).AppendLine();
        b.AppendLine("Satış             : " + tl(r.Sales));
        b.AppendLine("İade              : " + tl(r.Returns));
        b.AppendLine("Net satış         : " + tl(r.NetSales));
        b.AppendLine("Nakit tahsil      : " + tl(r.CashSales));
        b.AppendLine("Kart tahsil       : " + tl(r.CardSales));
        b.AppendLine("Açık veresiye     : " + tl(r.Credit));
        b.AppendLine("Kayıtlı kasa      : " + tl(r.CashBalance)).AppendLine();
        foreach (var a in r.CashAccounts)
        {
            b.AppendLine(a.Name + ": devir " + tl(a.Opening) + " + giriş " + tl(a.In) + " − çıkış " + tl(a.Out) + " = " + tl(a.Balance));
            if (a.ShiftExpected.HasValue) b.AppendLine("   Vardiya " + (a.ShiftClosed ? "kapandı" : "açık") + ": beklenen " + tl(a.ShiftExpected.Value) + (a.Counted.HasValue ? ", sayılan " + tl(a.Counted.Value) + ", fark " + tl(a.Difference ?? 0m) : ""));
        }
        b.AppendLine().Append("Ciro kâr değildir. Resmî belge değildir.");
        return b.ToString();
    }
    public static string TurkishReport(DailyOverview o) { return Text(o.Report); }
}
