using System;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The first set-up of a main computer: a server root with the tenant and its empty business, the
/// first administrator, the server's TLS certificate and connection.json, then the service SysaNix
/// started on it. A licence comes only from the install's own package (issuer-public.xml and
/// trial-license.ytlicense beside the program), never from here.
/// </summary>
public static class ServiceProvision
{
    public static ConnectionProfile Create(string folder, string tenant, string business, string user, string password, int port, bool network)
    {
        folder = Path.GetFullPath((folder ?? "").Trim());
        tenant = (tenant ?? "").Trim(); business = (business ?? "").Trim(); user = (user ?? "").Trim();
        if (tenant.Length < 2 || tenant.Length > 40 || !tenant.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')) throw new ArgumentException("İşletme kodu 2–40 harf, rakam, - veya _ olmalı.");
        if (business.Length == 0 || business.Length > 200) throw new ArgumentException("İşletme adı gerekli.");
        if (user.Length == 0 || user.Length > 60) throw new ArgumentException("Yönetici kullanıcı adı gerekli.");
        if (port < 1024 || port > 65535) throw new ArgumentException("Bağlantı noktası 1024–65535 olmalı.");
        if (File.Exists(Path.Combine(folder, BusinessServer.ConfigFile))) throw new InvalidOperationException("Bu klasörde zaten bir sunucu kurulumu var: " + folder);
        var admin = new ServerUser { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Tenant = tenant, Name = user, Role = "Yönetici" };
        admin.SetPassword(password);
        var config = BusinessServer.CreateRoot(folder, tenant, BusinessData.Base(business), admin, port, network);
        string install = AppDomain.CurrentDomain.BaseDirectory;
        CopyIfPresent(Path.Combine(install, BusinessServer.IssuerFile), Path.Combine(folder, BusinessServer.IssuerFile));
        CopyIfPresent(Path.Combine(install, "trial-license.ytlicense"), Path.Combine(folder, BusinessServer.LicenseFile));
        var profile = new ConnectionProfile { Host = network ? Environment.MachineName : "127.0.0.1", Port = port, Tenant = tenant, Fingerprint = config.Fingerprint };
        ArchiveFile.AtomicWrite(Path.Combine(folder, BusinessServer.ProfileFile), Encoding.UTF8.GetBytes(WireJson.Encode(profile)));
        if (!SysaNixService.Start(folder)) throw new InvalidOperationException("Sunucu kurulumu " + folder + " klasörüne yazıldı, ancak sunucu programı (SysaNix-Sunucu.exe) bulunamadığı için sunucu başlatılamadı. Sunucuyu SysaNix klasöründe şu komutla başlatın: mono server/bin/Debug/SysaNix-Sunucu.exe --server-root \"" + folder + "\"");
        return profile;
    }
    static void CopyIfPresent(string from, string to) { if (File.Exists(from)) ArchiveFile.AtomicWrite(to, File.ReadAllBytes(from)); }
}
