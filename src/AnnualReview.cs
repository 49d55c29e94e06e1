/*
 * Turns the books of one year into a year-end summary, a zakat estimate and a Turkish text report,
 * and only a manager may build it. Build reads cash, bank and POS balances, per-party receivables
 * and debts, stock at card sale price and the year's income and cost entries, all up to the
 * valuation day. CompleteCosts adds cost that was never booked, and the first Calculate checks the
 * user's inputs and derives stock value, business net, ownership share, nisab and the amount due.
 * The second Calculate builds a summary from raw book rows by account prefix and from the figures
 * on an AnnualReview, then stores Summary and Estimate on it. BuildReport needs that call to have
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>One stock line of the annual review: included or not, valued at its unit sale value.</summary>
public class AnnualStock { public bool Include; public string Item, Name; public decimal Quantity, UnitPrice; }
/// <summary>A stock or asset line that the user entered or confirmed by hand for the annual review.</summary>
public class AnnualReviewManualRow { public string Name, Unit, ExternalAssetId; public string[] SourceRowIds; public decimal Quantity, UnitStockValue; }
/// <summary>A period filter sent with a request: Month "0" means the whole year, To the last day (yyyy-MM-dd).</summary>
public class Book { public string Month, To; }
public enum ReceivableClass { Commercial, Personal }

/// <summary>
/// The recorded figures of one year on the valuation day: money on the finance accounts, receivables,
/// trade debts (information only), stock at card sale value and the year's income and costs.
/// </summary>
public class AnnualSummary
{
    public int Year; public DateTime Date;
    /// <summary>
    /// Cash, Bank and Pos hold finance card balances plus each row's debit minus credit.
    /// Receivables adds up the parties whose net is positive. TradeDebts holds the size of the
    /// negative nets, so it stays zero or above.
    /// </summary>
    public decimal Cash, Bank, Pos, Receivables, TradeDebts;
    public List<AnnualStock> Stocks = new List<AnnualStock>();
    /// <summary>
    /// CostsComplete decides whether Text prints the profit line or a notice that costs were not
    /// checked.
    /// </summary>
    public decimal Sales, OtherIncome, Purchases, Expenses, Depreciation, SaleCost, ExtraCost; public bool CostsComplete;
}
public class ZakatOptions
{
    public List<AnnualStock> Stocks = new List<AnnualStock>();
    /// <summary>
    /// These values use a 0–100 scale: RatePercent 2.5 means 2.5 %, and OwnershipPercent 100 means
    /// the whole business.
    /// </summary>
    public decimal GoldGramPrice, RatePercent = 2.5m, OwnershipPercent = 100, PersonalAssets, PersonalDebts, EligibleDebts, ExcludedReceivables;
    public bool Reviewed, LunarYearCompleted;
}
public class ZakatEstimate
{
    public decimal StockValue, Receivables, BusinessAssets, BusinessNet, Share, Net, Nisab, Due, RatePercent, OwnershipPercent;
    public bool AboveNisab, LunarYearCompleted;
}

/// <summary>
/// Year end summary and zakat estimate. Only a manager reads it. The nisab is 80.18 g of 24 carat gold at
/// the price the user enters; zakat is due only above the nisab and once the lunar year is confirmed.
/// </summary>
public class AnnualReview
{
    /// <summary>
    /// The nisab is this weight times the gold gram price. At a price of 3,000 it comes to 80.18 ×
    /// 3,000 = 240,540.00.
    /// </summary>
    public const decimal NisabGrams = 80.18m;
    /// <summary>
    /// Only GoldReviewed, LiabilitiesReviewed and AssetsReviewed feed ZakatOptions.Reviewed.
    /// CostsReviewed goes to CompleteCosts, and CompletedLunarYear becomes LunarYearCompleted.
    /// </summary>
    public bool CompletedLunarYear, AssetsReviewed, LiabilitiesReviewed, CostsReviewed, ManualStockReviewed, GoldReviewed, CollectibilityReviewed;
    public string StockUnit;
    /// <summary>
    /// ZakatRate and PartnerOwnershipRate are fractions that the second Calculate multiplies by
    /// 100. So 0.025 becomes 2.5 %, and the default of 1 becomes a 100 % share.
    /// </summary>
    public decimal GoldPricePerGram, ZakatRate, PartnerOwnershipRate = 1, CommercialReceivablesReported, ExcludedCommercialReceivables, BusinessLiabilitiesDeducted, OptionalPersonalZakatAssets, OptionalPersonalDebts;
    public AnnualReviewManualRow[] ManualStocksReviewed = new AnnualReviewManualRow[0];
    public AnnualSummary Summary; public ZakatEstimate Estimate;

    /// <summary>
    /// The role must equal the exact text "Yönetici". Any other value, null included, throws.
    /// </summary>
    public static void Authorize(string role) { if (role != "Yönetici") throw new UnauthorizedAccessException("Yıl sonu ve zekât özeti yalnız yöneticiye açıktır."); }

    /// <summary>Reads the recorded figures of the year through the valuation day.</summary>
    public static AnnualSummary Build(BusinessData d, int year, DateTime date, string role, DateTime today)
    {
        Authorize(role);
        var day = date.Date;
        // The valuation day may not lie after today and must fall inside the summary year. Either
        // failure throws before any figure is read.
        if (day > today.Date) throw new ArgumentException("Değerleme günü gelecekte olamaz.");
        if (day.Year != year) throw new ArgumentException("Değerleme günü özet yılının içinde olmalı.");
        var s = new AnnualSummary { Year = year, Date = day };
        // Rows have no lower date bound, so earlier years' movements add to the balances. The year
        // limit applies only to the income and cost entries below.
        var rows = d.BookRows().Where(x => BusinessData.BusinessDay(x.Date) <= day).ToList();
        // Kinds other than "Kasa", "Banka" and "POS", and null, add nothing.
        Action<string, decimal> add = (kind, v) => { if (kind == "Kasa") s.Cash += v; else if (kind == "Banka") s.Bank += v; else if (kind == "POS") s.Pos += v; };
        foreach (var c in d.FinanceCards) add(c.Kind, c.Balance);
        foreach (var r in rows)
        {
            var card = d.FinanceCards.FirstOrDefault(c => c.Id == r.Account);
            // A row is matched to a finance card by Id first. If no card matches, the fixed cash
            // and bank accounts are mapped, and any other account is dropped. For example, debit
            // 500 and credit 200 on the cash account add 300 to Cash.
            add(card != null ? card.Kind : r.Account == BusinessData.CashAccount ? "Kasa" : r.Account == BusinessData.BankAccount ? "Banka" : null, r.Debit - r.Credit);
        }
        var partyAccounts = new[] { BusinessData.Receivables, BusinessData.Payables, BusinessData.CustomerAdvances, BusinessData.SupplierAdvances };
        // Each party is netted across all four party accounts, and rows without a party are
        // skipped. A debit of 1,000 and a credit of 300 give a receivable of 700, while a net of
        // −400 adds 400 to TradeDebts.
        foreach (var g in rows.Where(x => partyAccounts.Contains(x.Account) && !string.IsNullOrEmpty(x.Party)).GroupBy(x => x.Party))
        {
            var net = g.Sum(x => x.Debit - x.Credit);
            if (net > 0) s.Receivables += net; else s.TradeDebts -= net;
        }
        foreach (var row in MovingAverageAnalysis.Build(d, day, role, false).Where(x => x.Quantity > 0))
        {
            var item = d.Items.FirstOrDefault(x => x.Id == row.Item);
            // Stock is valued at the item card's sale Price, or 0 when the card is missing. Each
            // line starts included so the user can leave it out later.
            s.Stocks.Add(new AnnualStock { Include = true, Item = row.Item, Name = row.Name, Quantity = row.Quantity, UnitPrice = item == null ? 0 : item.Price });
        }
        foreach (var e in d.Entries.Where(x => !x.Cancelled && BusinessData.BusinessDay(x.Date).Year == year && BusinessData.BusinessDay(x.Date) <= day))
        {
            // NetAmount is used when it is nonzero, with Amount as the fallback. Income ("Gelir")
            // and expense ("Gider") always use Amount.
            var net = e.NetAmount != 0 ? e.NetAmount : e.Amount;
            if (e.Type == "Satış") { s.Sales += net; if (e.SaleCost != null) s.SaleCost += e.SaleCost.Amount; }
            else if (e.Type == "Satış iadesi") { s.Sales -= net; if (e.SaleCost != null) s.SaleCost -= e.SaleCost.Amount; }
            else if (e.Type == "Alış") s.Purchases += net;
            else if (e.Type == "Alış iadesi") s.Purchases -= net;
            else if (e.Type == "Gelir") s.OtherIncome += e.Amount;
            else if (e.Type == "Gider") s.Expenses += e.Amount;
        }
        // Depreciation sums the debit of every line on uncancelled asset journals dated in the
        // year up to the valuation day.
        s.Depreciation = d.Journals.Where(j => !j.Cancelled && j.AssetPeriod >= 0 && j.Asset != null && j.Date.Year == year && j.Date.Date <= day).Sum(j => j.Lines.Sum(l => l.TryDebit));
        return s;
    }
    /// <summary>Adds the cost that never reached the books; the profit line is shown only once the costs are confirmed.</summary>
    public static void CompleteCosts(AnnualSummary s, decimal extraCost, bool reviewed)
    {
        // Zero extra cost is accepted. Each call overwrites both values.
        if (extraCost < 0) throw new ArgumentException("Ek maliyet negatif olamaz.");
        s.ExtraCost = extraCost; s.CostsComplete = reviewed;
    }
    public static ZakatEstimate Calculate(AnnualSummary s, ZakatOptions o)
    {
        // The checks run in this order, and the first one that fails throws, so nothing is
        // computed from bad input.
        if (!o.Reviewed) throw new ArgumentException("Stok, alacak, borç, oran ve ortaklık bilgilerini doğruladığınızı işaretleyin.");
        if (o.GoldGramPrice <= 0) throw new ArgumentException("Nisap için gram altın fiyatını girin.");
        if (o.RatePercent <= 0 || o.RatePercent > 100) throw new ArgumentException("Zekât oranı 0 ile 100 arasında olmalı.");
        if (o.OwnershipPercent <= 0 || o.OwnershipPercent > 100) throw new ArgumentException("Ortaklık payı 0 ile 100 arasında olmalı.");
        if (new[] { o.PersonalAssets, o.PersonalDebts, o.EligibleDebts, o.ExcludedReceivables }.Any(x => x < 0)) throw new ArgumentException("Tutarlar negatif olamaz.");
        // Since the excluded amount is at least 0 and at most the recorded receivables, the
        // counted receivables never go below zero.
        if (o.ExcludedReceivables > s.Receivables) throw new ArgumentException("Hariç tutulan alacak kayıtlı alacaktan büyük olamaz.");
        var stocks = (o.Stocks ?? new List<AnnualStock>()).Where(x => x.Include).ToList();
        if (stocks.Any(x => x.Quantity < 0 || x.UnitPrice < 0)) throw new ArgumentException("Stok miktarı ve birim değeri negatif olamaz.");
        var z = new ZakatEstimate { RatePercent = o.RatePercent, OwnershipPercent = o.OwnershipPercent, LunarYearCompleted = o.LunarYearCompleted };
        // The stock value is rounded to 2 places, halves away from zero. For example, 3 × 12.335 =
        // 37.005 becomes 37.01.
        z.StockValue = Math.Round(stocks.Sum(x => x.Quantity * x.UnitPrice), 2, MidpointRounding.AwayFromZero);
        z.Receivables = s.Receivables - o.ExcludedReceivables;
        // Example: cash 10,000, bank 20,000, receivables 5,000 and stock 15,000 give assets of
        // 50,000. Minus 10,000 of debts that is 40,000, and a 50 % share is 20,000. Adding 1,000
        // of personal assets and taking off 500 of personal debts gives a Net of 20,500.
        z.BusinessAssets = s.Cash + s.Bank + s.Pos + z.Receivables + z.StockValue;
        z.BusinessNet = z.BusinessAssets - o.EligibleDebts;
        z.Share = Math.Round(z.BusinessNet * o.OwnershipPercent / 100, 2, MidpointRounding.AwayFromZero);
        z.Net = z.Share + o.PersonalAssets - o.PersonalDebts;
        z.Nisab = Math.Round(NisabGrams * o.GoldGramPrice, 2, MidpointRounding.AwayFromZero);
        // Net equal to the nisab counts as above it. With a Net of 300,000, a 240,540 nisab and a
        // confirmed lunar year, 2.5 % gives a Due of 7,500.00. If the lunar year is not confirmed,
        // Due is 0.
        z.AboveNisab = z.Net >= z.Nisab;
        z.Due = z.AboveNisab && o.LunarYearCompleted ? Math.Round(z.Net * o.RatePercent / 100, 2, MidpointRounding.AwayFromZero) : 0;
        return z;
    }
    /// <summary>The form of the call that passes the user's checks as an AnnualReview and the book rows.</summary>
    public static AnnualReview Calculate(decimal year, DateTime date, IEnumerable<BookRow> rows, decimal extraCost, AnnualReview review)
    {
        // The decimal year is truncated to int. Rows are compared by their own date, without
        // BusinessDay, and have no lower bound.
        var s = new AnnualSummary { Year = (int)year, Date = date.Date };
        foreach (var r in rows.Where(x => x.Date.Date <= date.Date && x.Account != null))
        {
            // Accounts are matched by prefix, so any code that starts with 100, 102 or 108 counts
            // as cash, bank or POS. For 320 the credit minus the debit is added to TradeDebts. All
            // other accounts are ignored.
            if (r.Account.StartsWith("100")) s.Cash += r.Debit - r.Credit;
            else if (r.Account.StartsWith("102")) s.Bank += r.Debit - r.Credit;
            else if (r.Account.StartsWith("108")) s.Pos += r.Debit - r.Credit;
            else if (r.Account.StartsWith("320")) s.TradeDebts += r.Credit - r.Debit;
        }
        // Receivables come from the figure the user reported, not from party balances.
        s.Receivables = review.CommercialReceivablesReported;
        // The stock Item id is taken from ExternalAssetId, then from the first source row id, and
        // is null if neither exists.
        foreach (var m in review.ManualStocksReviewed) s.Stocks.Add(new AnnualStock { Include = true, Item = m.ExternalAssetId ?? (m.SourceRowIds == null ? null : m.SourceRowIds.FirstOrDefault()), Name = m.Name, Quantity = m.Quantity, UnitPrice = m.UnitStockValue });
        // If any of the gold, liabilities or assets flags is false, Reviewed is false and
        // Calculate throws. In that case nothing is stored on the review.
        var o = new ZakatOptions { Stocks = s.Stocks, GoldGramPrice = review.GoldPricePerGram, RatePercent = review.ZakatRate * 100, OwnershipPercent = review.PartnerOwnershipRate * 100, PersonalAssets = review.OptionalPersonalZakatAssets, PersonalDebts = review.OptionalPersonalDebts, EligibleDebts = review.BusinessLiabilitiesDeducted, ExcludedReceivables = review.ExcludedCommercialReceivables, Reviewed = review.GoldReviewed && review.LiabilitiesReviewed && review.AssetsReviewed, LunarYearCompleted = review.CompletedLunarYear };
        // Calculate runs before CompleteCosts, so a validation failure leaves the review's earlier
        // Summary and Estimate untouched.
        review.Estimate = Calculate(s, o); CompleteCosts(s, extraCost, review.CostsReviewed); review.Summary = s;
        return review;
    }
    public string BuildReport() { return Text(Summary, Estimate); }

    public static string Text(AnnualSummary s, ZakatEstimate z)
    {
        // Amounts are printed in Turkish format, so 1234.5 becomes "1.234,50 TL".
        var c = CultureInfo.GetCultureInfo("tr-TR"); Func<decimal, string> m = v => v.ToString("N2", c) + " TL";
        var b = new StringBuilder();
        b.AppendLine("YIL SONU VE ZEKÂT ÖZETİ " + s.Year + " (değerleme günü " + s.Date.ToString("dd.MM.yyyy") + ")");
        b.AppendLine("Resmî beyan veya fetva değildir; kayıtlı tutarlara ve girdiğiniz değerlere dayanan tahmindir.");
        b.AppendLine();
        b.AppendLine("Yılın kayıtları");
        b.AppendLine("  Net satış: " + m(s.Sales));
        b.AppendLine("  Diğer gelir: " + m(s.OtherIncome));
        b.AppendLine("  Alışlar (bilgi): " + m(s.Purchases));
        b.AppendLine("  Kayıtlı satılan mal maliyeti: " + m(s.SaleCost));
        b.AppendLine("  Gider: " + m(s.Expenses));
        b.AppendLine("  Amortisman: " + m(s.Depreciation));
        b.AppendLine("  Deftere girmemiş ek maliyet: " + m(s.ExtraCost));
        // Profit leaves out Purchases, which are shown for information only. For example, sales
        // 100,000, other income 2,000, sale cost 60,000, expenses 15,000, depreciation 3,000 and
        // extra cost 4,000 give 20,000.
        b.AppendLine(s.CostsComplete ? "  Tahmini dönem kârı: " + m(s.Sales + s.OtherIncome - s.SaleCost - s.Expenses - s.Depreciation - s.ExtraCost) : "  Dönem kârı gösterilmedi: maliyet ve giderlerin kontrolü işaretlenmedi.");
        b.AppendLine();
        b.AppendLine("Değerleme günündeki varlıklar");
        b.AppendLine("  Kasa: " + m(s.Cash) + "  Banka: " + m(s.Bank) + "  POS: " + m(s.Pos));
        b.AppendLine("  Hesaba katılan alacak: " + m(z.Receivables));
        b.AppendLine("  Stok (satış değeri): " + m(z.StockValue));
        // TradeDebts is shown for information only. The deduction from business assets is the
        // user's EligibleDebts.
        b.AppendLine("  Ticari borç bilgi tutarı: " + m(s.TradeDebts));
        b.AppendLine("  İşletme varlıkları: " + m(z.BusinessAssets) + "  Düşülen işletme borcu sonrası: " + m(z.BusinessNet));
        b.AppendLine("  Payınız (%" + z.OwnershipPercent.ToString("0.##", c) + "): " + m(z.Share));
        b.AppendLine("  Kişisel varlık ve borç sonrası zekâta tabi net: " + m(z.Net));
        b.AppendLine("  Nisap (" + NisabGrams.ToString("0.##", c) + " g altın): " + m(z.Nisab));
        b.AppendLine();
        // The below-nisab reason takes priority over the lunar year reason, so only one
        // explanation line is ever printed.
        if (!z.AboveNisab) b.AppendLine("Net tutar nisabın altında: zekât hesaplanmadı.");
        else if (!z.LunarYearCompleted) b.AppendLine("Kamerî yıl şartı işaretlenmedi: zekât hesaplanmadı.");
        else b.AppendLine("Tahmini zekât (%" + z.RatePercent.ToString("0.####", c) + "): " + m(z.Due));
        return b.ToString();
    }
}
