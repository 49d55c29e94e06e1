using System;

/// <summary>A signed-in session handed to a freshly started client (encrypted for the Windows user, short-lived).</summary>
public class StartupTicket
{
    public ConnectionProfile Profile;
    public string Token, Name, Role;
    public DateTime ExpiresUtc;
}
