using System;

/// <summary>Who works on this computer, for the records that the client stamps.</summary>
static class Workstation
{
    public static string CurrentUser() { return Environment.UserName; }
}
