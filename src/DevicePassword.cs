using System;
using System.Text;

/// <summary>Password proof for a device: PBKDF2-SHA256 of the password with the device id as salt, in Base64.</summary>
public static class DevicePassword
{
    public static string HashPassword(string password, string device)
    {
        var salt = Encoding.UTF8.GetBytes("SysaNix.Device|" + (device ?? ""));
        using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(password ?? "", salt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256)) return Convert.ToBase64String(kdf.GetBytes(32));
    }
}
