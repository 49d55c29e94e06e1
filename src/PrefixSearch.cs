using System;
using System.Globalization;
using System.Linq;
/// <summary>
/// The list filters' search: every word typed must begin a word of the text, ignoring case the
/// Turkish way (İ/i, I/ı). An empty search matches everything.
/// </summary>
public static class PrefixSearch {
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    static readonly char[] Separators = { ' ', '\t', '\r', '\n', '-', '/', '.', ',', ';', ':', '|', '(', ')', '·' };
    public static bool Matches(string text, string query) {
        // Both sides are lowered the Turkish way first, then compared exactly.
        string[] wanted = (query ?? "").ToLower(Turkish).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        if (wanted.Length == 0) return true;
        string[] words = (text ?? "").ToLower(Turkish).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        return wanted.All(q => words.Any(w => w.StartsWith(q, StringComparison.Ordinal)));
    }
}
