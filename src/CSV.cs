using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
/// <summary>
/// The program's CSV form: semicolon-separated (Turkish Excel), a cell quoted when it holds the
/// separator, a quote or a line break, quotes doubled.
/// </summary>
public static class CSV {
 public const string Separator = ";";
 public static string Cell(object value, string separator = Separator) {
  string s = Convert.ToString(value, System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) ?? "";
  return s.Contains(separator) || s.Contains("\"") || s.Contains("\r") || s.Contains("\n") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
 }
 public static string Line(IEnumerable<object> cells, string separator = Separator) { return string.Join(separator, cells.Select(x => Cell(x, separator))); }
 /// <summary>The whole text: the header line, then one line a row.</summary>
 public static string Write(string[] headers, IEnumerable<string[]> rows) {
  var b = new StringBuilder();
  b.Append(Line(headers)).Append("\r\n");
  foreach (var r in rows) b.Append(Line(r)).Append("\r\n");
  return b.ToString();
 }
}
/// <summary>Writes rows with a chosen separator to a file that Excel opens (UTF-8 with BOM).</summary>
public static class CsvTable {
 public static void Write(string path, string separator, IEnumerable<string[]> rows) {
  SafeCsv.Write(path, string.Concat(rows.Select(r => CSV.Line(r, separator) + "\r\n")));
 }
}
/// <summary>
/// Writes CSV text through a temp file beside the target, so a failed write leaves the previous file whole.
/// </summary>
public static class SafeCsv {
 public static void Write(string path, string text) {
  string full = Path.GetFullPath(path), tmp = full + ".tmp";
  try { File.WriteAllText(tmp, text ?? "", new UTF8Encoding(true)); if (File.Exists(full)) File.Replace(tmp, full, null); else File.Move(tmp, full); }
  finally { if (File.Exists(tmp)) File.Delete(tmp); }
 }
}
