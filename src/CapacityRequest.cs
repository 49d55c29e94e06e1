using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>
/// A capacity scenario: the calendar days Start..End (CapacityCalendar day numbers), the daily minutes of each work centre,
/// whether weekends are worked, per-day overrides and the estimated total minutes of each selected job.
/// The page fills Estimates, the scenario scope fills JobMinutes; both are read.
/// </summary>
public class CapacityRequest
{
    public int Start, End;
    public decimal DailyMinutes = 480;
    public bool SaturdayAvailable, SundayAvailable;
    public List<CapacityOverride> Overrides = new List<CapacityOverride>();
    public List<CapacityEstimate> Estimates = new List<CapacityEstimate>();
    public Dictionary<string, decimal> JobMinutes = new Dictionary<string, decimal>();
    [JsonIgnore, ScriptIgnore] public int StartDay { get { return Start; } set { Start = value; } }
    [JsonIgnore, ScriptIgnore] public int EndDay { get { return End; } set { End = value; } }
    [JsonIgnore, ScriptIgnore] public bool Saturday { get { return SaturdayAvailable; } set { SaturdayAvailable = value; } }
    [JsonIgnore, ScriptIgnore] public bool Sunday { get { return SundayAvailable; } set { SundayAvailable = value; } }
}
/// <summary>The estimated total minutes of one job in a scenario.</summary>
public class CapacityEstimate { public string Job; public decimal Minutes; }
/// <summary>A calendar exception: the minutes a centre (empty: every centre) has on one day; 0 means closed.</summary>
public class CapacityOverride
{
    public string Center = "";
    public int Day;
    public decimal Minutes;
    [JsonIgnore, ScriptIgnore] public DateTime Date { get { return CapacityCalendar.Date(Day); } set { Day = CapacityCalendar.Day(value); } }
    [JsonIgnore, ScriptIgnore] public decimal AvailableMinutes { get { return Minutes; } set { Minutes = value; } }
}
/// <summary>Calendar day numbers used by capacity plans: days since 1 January 2000.</summary>
public static class CapacityCalendar
{
    static readonly DateTime Origin = new DateTime(2000, 1, 1);
    public static int Day(DateTime date)
    {
        if (date.Year < 2000 || date.Year > 2099) throw new ArgumentException("Kapasite tarihi 2000-2099 arasında olmalıdır: " + date.ToString("dd.MM.yyyy"));
        return (int)(date.Date - Origin).TotalDays;
    }
    public static DateTime Date(int day) { return Origin.AddDays(day); }
    public static string Display(int day) { return Date(day).ToString("dd.MM.yyyy"); }
}
/// <summary>
/// The text form of calendar exceptions typed in the capacity page: entries separated by ';', each
/// "start:end,minutes [centre][,centre…]" with dates as dd.MM.yyyy or yyyy-MM-dd; blank minutes mean closed, no centre means every centre.
/// </summary>
public static class CapacityOverrides
{
    static readonly string[] Formats = { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" };
    static DateTime ParseDate(string text)
    {
        DateTime d; if (!DateTime.TryParseExact(text.Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) throw new FormatException("Tarih okunamadı: " + text.Trim());
        return d;
    }
    public static List<CapacityOverride> Parse(string text)
    {
        var list = new List<CapacityOverride>();
        foreach (var raw in (text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = raw.Trim(); if (entry.Length == 0) continue;
            var parts = entry.Split(',');
            // "label: start:end" keeps only the dates; one date stands for a single day.
            var dates = parts[0].Split(':').Where(IsDate).Select(ParseDate).ToArray();
            if (dates.Length < 1) throw new FormatException("Tarih aralığı eksik: " + entry);
            DateTime from = dates[0], to = dates[dates.Length - 1];
            if (to < from) throw new FormatException("Bitiş başlangıçtan önce olamaz: " + entry);
            if ((to - from).TotalDays > 366) throw new FormatException("Bir istisna en çok 366 gün kapsayabilir.");
            decimal minutes = 0; var centers = new List<string>();
            if (parts.Length > 1)
            {
                var first = parts[1].Trim(); int space = first.IndexOf(' ');
                var number = space < 0 ? first : first.Substring(0, space);
                if (number.Length > 0 && !decimal.TryParse(number.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out minutes)) throw new FormatException("Dakika okunamadı: " + number);
                if (minutes < 0 || minutes > 1440) throw new FormatException("Günlük dakika 0-1440 arasında olmalıdır.");
                if (space >= 0) centers.Add(first.Substring(space + 1).Trim());
                centers.AddRange(parts.Skip(2).Select(x => x.Trim()));
            }
            centers = centers.Where(x => x.Length > 0).Distinct().ToList(); if (centers.Count == 0) centers.Add("");
            for (var d = from; d <= to; d = d.AddDays(1))
                foreach (var c in centers) { list.RemoveAll(x => x.Day == CapacityCalendar.Day(d) && x.Center == c); list.Add(new CapacityOverride { Center = c, Day = CapacityCalendar.Day(d), Minutes = minutes }); }
            if (list.Count > 1000) throw new FormatException("En çok 1000 istisna eklenebilir.");
        }
        return list;
    }
    static bool IsDate(string s) { DateTime d; return DateTime.TryParseExact(s.Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d); }
    public static string Values(List<CapacityOverride> list)
    {
        return string.Join("; ", (list ?? new List<CapacityOverride>()).OrderBy(x => x.Day).ThenBy(x => x.Center, StringComparer.Ordinal)
            .Select(x => CapacityCalendar.Display(x.Day) + ":" + CapacityCalendar.Display(x.Day) + "," + x.Minutes.ToString("0.##", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(x.Center) ? "" : " " + x.Center)));
    }
}
/// <summary>The capacity page that a tab shows, so the tab can be rebuilt with the same scenario.</summary>
public class CapacityPageReference { public CapacityRequest Request; }
/// <summary>One job's place in a capacity plan.</summary>
public class CapacityPlanJob { public string Job, Product, Center; public int DueDay, FirstDay, LastDay; public decimal Estimated, Scheduled, Remaining; public bool Late; }
/// <summary>One centre's day in a capacity plan.</summary>
public class CapacityPlanDay { public int Day; public string Center; public decimal Capacity, Used, Free; }
/// <summary>Minutes of one job placed on one centre's day.</summary>
public class CapacityPlanSlice { public int Day; public string Center, Job; public decimal Minutes; }
/// <summary>The result of BusinessData.PlanCapacity: jobs placed by earliest due date on their centre's free minutes.</summary>
public class CapacityPlan
{
    public int CalendarVersion = 2, StartDay, EndDay, SelectedJobs, OpenJobs;
    public decimal DailyMinutes;
    public long Revision;
    public DateTime CalculatedUtc;
    public string Fingerprint;
    public List<CapacityPlanJob> Jobs = new List<CapacityPlanJob>();
    public List<CapacityPlanDay> Days = new List<CapacityPlanDay>();
    public List<CapacityPlanSlice> Slices = new List<CapacityPlanSlice>();
    static string Q(string s) { s = s ?? ""; return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
    static string N(decimal d) { return d.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR")); }
    public string ToCsv()
    {
        var sb = new StringBuilder("İş emri;Mamul;Merkez;Hedef;İlk gün;Son gün;Tahmin dk;Yerleşen dk;Kalan dk;Hedef riski\r\n");
        foreach (var j in Jobs) sb.Append(string.Join(";", new[] { Q(j.Job), Q(j.Product), Q(j.Center), CapacityCalendar.Display(j.DueDay), j.FirstDay < 0 ? "" : CapacityCalendar.Display(j.FirstDay), j.LastDay < 0 ? "" : CapacityCalendar.Display(j.LastDay), N(j.Estimated), N(j.Scheduled), N(j.Remaining), j.Late ? "Hedef aşımı" : j.Remaining > 0 ? "Kalan iş var" : "Hedef içinde" })).Append("\r\n");
        return sb.ToString();
    }
    public string DailyCsv()
    {
        var sb = new StringBuilder("Tarih;İş merkezi;Kapasite dk;Planlanan dk;Boş dk\r\n");
        foreach (var d in Days) sb.Append(CapacityCalendar.Display(d.Day) + ";" + Q(d.Center) + ";" + N(d.Capacity) + ";" + N(d.Used) + ";" + N(d.Free) + "\r\n");
        return sb.ToString();
    }
    public string SliceCsv()
    {
        var sb = new StringBuilder("Tarih;İş merkezi;İş emri;Dakika\r\n");
        foreach (var s in Slices) sb.Append(CapacityCalendar.Display(s.Day) + ";" + Q(s.Center) + ";" + Q(s.Job) + ";" + N(s.Minutes) + "\r\n");
        return sb.ToString();
    }
}
