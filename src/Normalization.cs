using System;

/// <summary>Checks of typed text.</summary>
public static class Normalization
{
    /// <summary>The trimmed text; an empty or cancelled answer is refused with the field's name.</summary>
    public static string Required(string value, string label)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0) throw new ArgumentException(label + " boş bırakılamaz.");
        return value;
    }
}
