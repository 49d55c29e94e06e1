using System;
using System.Globalization;
using System.Linq;
/// <summary>
/// The list filters' search: every word typed must begin a word of the text, ignoring case the
/// Turkish way (İ/i, I/ı). An empty search matches everything.
/// </summary>
public static class PrefixSearch {
    static readonly CompareInfo Turkish = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
    static readonly char[] Separators = { ' ', '\t', '\r', '\n', '-', '/', '.', ',', ';', ':', '|', '(', ')', '·' };
    public static bool Matches(string text, string query) {
        string[] wanted = (query ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        if (wanted.Length == 0) return true;
        string[] words = (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        return wanted.All(q => words.Any(w => Turkish.IsPrefix(w, q, CompareOptions.IgnoreCase)));
    }
}
