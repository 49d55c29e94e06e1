using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

public class SetupTests
{
    // The installer: a client installed into a folder as the set-up's window does it, then updated in place by
    // --update-existing with the set-up's own package: the program files are replaced, the settings and data beside them stay.
    [Fact]
    public void UpdateReplacesTheProgramAndKeepsTheDataBesideIt()
    {
        // The set-up records the last install for the machine; the test puts back what was there.
        string record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SysaNix", "kurulum-klasoru.txt"), before = File.Exists(record) ? File.ReadAllText(record) : null;
        try
        {
            string root = Path.Combine(Path.GetTempPath(), "sysanix-setup-" + Guid.NewGuid().ToString("N")), target = Path.Combine(root, "SysaNix"), package = Path.Combine(root, "eski.zip");
            Directory.CreateDirectory(root);
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (var name in new[] { InstallUpdate.Program, InstalledUpdateHost.ServerProgram }) using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("eski sürüm");
            InstalledUpdateHost.RequireClosed(target); Assert.False(InstallUpdate.Recognized(target, false));
            InstallUpdate.Extract(package, Path.Combine(root, "stage"), false);
            var install = new InstallUpdate(target, false); install.Apply(Path.Combine(root, "stage"), null); install.Complete();
            File.WriteAllText(Path.Combine(target, "connection.json"), "{\"Port\":47120}"); File.WriteAllText(Path.Combine(target, "isletme.json"), "kayıtlar");

            var setup = Assembly.LoadFile(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "setup", "bin", "Debug", "SysaNixSetup.exe")));
            Assert.Equal(0, InstalledUpdateHost.RunEmbedded(setup, false));
            using (var embedded = new ZipArchive(setup.GetManifestResourceStream("CustomerPackage.zip")))
                Assert.Equal(embedded.GetEntry(InstallUpdate.Program).Length, new FileInfo(Path.Combine(target, InstallUpdate.Program)).Length);
            Assert.NotEqual("eski sürüm", File.ReadAllText(Path.Combine(target, InstalledUpdateHost.ServerProgram)));
            Assert.Equal("kayıtlar", File.ReadAllText(Path.Combine(target, "isletme.json")));
            Assert.Equal("{\"Port\":47120}", File.ReadAllText(Path.Combine(target, "connection.json")));
        }
        finally { if (before != null) File.WriteAllText(record, before); else File.Delete(record); }
    }
}
