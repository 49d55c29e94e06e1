using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One topic of the step-by-step guide; Marker colours its list entry (4 a fault, 2 a caution, else a how-to).</summary>
public sealed class HelpTopic
{
    readonly GuidanceTopic topic;
    public HelpTopic(GuidanceTopic topic) { this.topic = topic; }
    public string Id { get { return topic.Id; } }
    public string Title { get { return topic.Title; } }
    public int Marker
    {
        get
        {
            var s = (topic.Section ?? "").ToLowerInvariant();
            return s.Contains("hata") || s.Contains("sorun") ? 4 : s.Contains("dikkat") || s.Contains("uyarı") || s.Contains("güvenlik") ? 2 : 1;
        }
    }
    /// <summary>The topic's steps as text.</summary>
    public string Guide() { return OfflineGuidance.Explain(topic); }
    public override string ToString() { return (string.IsNullOrEmpty(Id) ? "" : Id + " — ") + Title; }
}
/// <summary>The guide's topics that match a search text (a guide code, a word of a title or an error message).</summary>
public static class HelpGuide
{
    public static List<HelpTopic> Filter(string text)
    {
        var list = new List<HelpTopic>();
        foreach (GuidanceTopic t in OfflineGuidance.Search(text ?? "")) list.Add(new HelpTopic(t));
        return list;
    }
}
/// <summary>
/// What to tell the user when an operation is refused: a heading that says whether the result is known, the
/// original error, the guide topic that fits it best and its steps.
/// </summary>
public sealed class OperationAdvice
{
    public string Heading, Summary, Error, HelpSearch;
    public HelpTopic Topic;
    public bool Uncertain;
    public static OperationAdvice Create(string error, bool uncertain)
    {
        error = string.IsNullOrWhiteSpace(error) ? "Bilinmeyen hata." : error.Trim();
        var a = new OperationAdvice { Error = error, Uncertain = uncertain };
        a.Heading = uncertain ? "İşlemin sonucu belirsiz" : "İşlem tamamlanmadı";
        a.Summary = uncertain ? "Kayıt sunucuya ulaşmış olabilir. Aynı işlemi tekrar girmeden önce 'İşlemi doğrula' ile sonucu alın." : "Kayıtlar değiştirilmedi. Aşağıdaki hatayı düzeltip işlemi yeniden deneyin.";
        // The topic that the most words of the message lead to; on a tie the one listed first in the guide.
        try
        {
            var all = HelpGuide.Filter(""); var score = new Dictionary<string, int>();
            foreach (var w in error.Split(new[] { ' ', '.', ',', ':', ';', '\r', '\n', '/', '(', ')', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x.Length >= 3).Distinct())
                foreach (var t in HelpGuide.Filter(w)) { int n; score.TryGetValue(t.Id, out n); score[t.Id] = n + 1; }
            a.Topic = all.Where(t => score.ContainsKey(t.Id)).OrderByDescending(t => score[t.Id]).FirstOrDefault();
        }
        catch { a.Topic = null; }
        a.HelpSearch = a.Topic != null ? a.Topic.Id : "";
        return a;
    }
    public string Instructions()
    {
        if (Topic != null) return Topic.Guide();
        return Uncertain
            ? "1. Aynı işlemi yeniden girmeyin.\r\n2. Araç çubuğundan 'İşlemi doğrula'yı açın.\r\n3. Sonuç 'kaydedildi' ise devam edin; 'kaydedilmedi' ise işlemi güncel verilerle yeniden hazırlayın."
            : "1. Hata metnindeki alanı veya kaydı kontrol edin.\r\n2. Gerekirse listeyi yenileyip güncel verilerle yeniden deneyin.\r\n3. Sorun sürerse adım adım rehberde hata sözcüğüyle arayın.";
    }
}
