using System;
using System.Collections.Generic;

/// <summary>The message of an error with the messages of the errors inside it, each once, one a line.</summary>
public static class ExceptionText
{
    public static string Deep(Exception error)
    {
        var lines = new List<string>();
        for (var e = error; e != null; e = e.InnerException)
        {
            var agg = e as AggregateException;
            if (agg != null && agg.InnerExceptions.Count > 1) { foreach (var x in agg.InnerExceptions) { var t = Deep(x); if (!lines.Contains(t)) lines.Add(t); } break; }
            if (!string.IsNullOrWhiteSpace(e.Message) && !lines.Contains(e.Message)) lines.Add(e.Message);
        }
        return lines.Count == 0 ? "Bilinmeyen hata." : string.Join(Environment.NewLine, lines);
    }
}
