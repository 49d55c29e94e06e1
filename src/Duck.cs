/// <summary>Reads any cell, tag or box value as text: null reads as "".</summary>
public static class Duck {
    public static string text(object value) { return System.Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? ""; }
}
