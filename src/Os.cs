using System;

public static class Os
{
    /// <summary>Whether the program runs from a folder that an ownCloud / Nextcloud client keeps in sync.</summary>
    public static bool IsOwnCloud
    {
        get { var dir = AppDomain.CurrentDomain.BaseDirectory ?? ""; return dir.IndexOf("ownCloud", StringComparison.OrdinalIgnoreCase) >= 0 || dir.IndexOf("Nextcloud", StringComparison.OrdinalIgnoreCase) >= 0; }
    }
}
