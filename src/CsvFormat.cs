using System;
using System.Globalization;
/// <summary>One cell of a semicolon CSV: quoted when it holds a separator, quote or line break.</summary>
public static class CsvFormat{public static string Cell(object value){string s=value==null?"":value is IFormattable?((IFormattable)value).ToString(null,CultureInfo.CurrentCulture):value.ToString();return s.IndexOfAny(new[]{';','"','\r','\n'})>=0?"\""+s.Replace("\"","\"\"")+"\"":s;}}
