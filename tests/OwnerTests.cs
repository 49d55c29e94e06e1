/*
 * Checks the owner-side signing tools. Licence grants and recovery answers are signed with the key
 * from OwnerSigningKey and verified against its public XML, and any change in payload or issuer
 * must fail. Grant and Challenge build valid inputs that single tests break one field at a time.
 * The last tests drive the recovery window through RetailTests and check that ArchiveFile writes
 * files whole.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class OwnerTests
{
    static string Folder() { var f = Path.Combine(Path.GetTempPath(), "owner-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(f); return f; }
    /// <summary>
    /// A valid grant: started five minutes ago, one year long, three active users and every known
    /// module.
    /// </summary>
    static LicenseGrant Grant() { return new LicenseGrant { Id = WireJson.Random(), Tenant = "ACME", IssuedTo = "Acme Ltd", StartsUtc = DateTime.UtcNow.AddMinutes(-5), EndsUtc = DateTime.UtcNow.AddYears(1), MaxActiveUsers = 3, Modules = LicensePolicy.Modules.ToList() }; }
    /// <summary>
    /// The fingerprint passed in decides which issuer may sign this challenge.
    /// </summary>
    static RecoveryChallenge Challenge(string fingerprint) { return new RecoveryChallenge { Version = 1, Tenant = "ACME", Account = "admin", Nonce = new string('a', 64), Instance = "srv", IssuerFingerprint = fingerprint, CredentialDigest = "d", UserState = "s", ExpiresUtc = DateTime.UtcNow.AddHours(1) }; }

    [Fact]
    public void SignedLicenceVerifiesOnlyAgainstItsIssuerAndUntampered()
    {
        string folder = Folder(), issuer; SignedLicense signed;
        using (var key = OwnerSigningKey.OpenOrCreate(folder)) { signed = LicensePolicy.Sign(Grant(), key); issuer = key.ToXmlString(false); }
        // Verification must survive a JSON round trip and must refuse a different RSA key.
        Assert.Equal("ACME", LicensePolicy.Verify(WireJson.Decode<SignedLicense>(WireJson.Encode(signed)), issuer).Tenant);
        using (var other = new RSACryptoServiceProvider(2048)) Assert.Throws<InvalidDataException>(() => LicensePolicy.Verify(signed, other.ToXmlString(false)));
        // Raising the user limit inside the signed payload must break the signature.
        signed.Payload = signed.Payload.Replace("\"MaxActiveUsers\":3", "\"MaxActiveUsers\":300");
        Assert.Throws<InvalidDataException>(() => LicensePolicy.Verify(signed, issuer));
    }

    [Fact]
    public void SigningKeyIsCreatedOnceThenReused()
    {
        string folder = Folder(), first;
        using (var key = OwnerSigningKey.OpenOrCreate(folder)) first = LicensePolicy.Fingerprint(key.ToXmlString(false));
        // Opening the folder again reuses the key, so its fingerprint matches both the first one
        // and the public XML file written beside it.
        using (var key = OwnerSigningKey.OpenOrCreate(folder)) Assert.Equal(first, LicensePolicy.Fingerprint(key.ToXmlString(false)));
        Assert.Equal(first, LicensePolicy.Fingerprint(File.ReadAllText(Path.Combine(folder, "issuer-public.xml"))));
        // The key file must not hold the private exponent in readable RSA XML form.
        Assert.DoesNotContain("<D>", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, "signing-key.bin"))));
    }

    [Fact]
    public void SignRefusesWhatTheToolRefuses()
    {
        using (var key = OwnerSigningKey.OpenOrCreate(Folder()))
        {
            var g = Grant(); g.Tenant = " "; Assert.Throws<InvalidDataException>(() => LicensePolicy.Sign(g, key));
            g = Grant(); g.Modules.Clear(); Assert.Throws<InvalidDataException>(() => LicensePolicy.Sign(g, key));
            g = Grant(); g.Modules.Add("Bilinmeyen"); Assert.Throws<InvalidDataException>(() => LicensePolicy.Sign(g, key));
            g = Grant(); g.EndsUtc = g.StartsUtc.AddDays(-1); Assert.Throws<InvalidDataException>(() => LicensePolicy.Sign(g, key));
            // A grant without an end date is still signed.
            g = Grant(); g.EndsUtc = null; Assert.NotNull(LicensePolicy.Sign(g, key).Signature);
        }
    }

    [Fact]
    public void RecoveryAnswerIsSignedOnlyForItsIssuerAndChecked()
    {
        using (var key = OwnerSigningKey.OpenOrCreate(Folder()))
        {
            string issuer = key.ToXmlString(false);
            // Decode must accept the challenge text with a leading byte order mark.
            var answer = RecoverySignatures.Sign(BackupCompatibility.Decode<RecoveryChallenge>("\uFEFF" + WireJson.Encode(Challenge(LicensePolicy.Fingerprint(issuer)))), key);
            Assert.Equal("admin", RecoverySignatures.Verify(answer, issuer).Account);
            // Swapping the account for a name of equal length changes only content, and
            // verification must still reject it.
            answer.Payload = answer.Payload.Replace("admin", "root1");
            Assert.Throws<ArgumentException>(() => RecoverySignatures.Verify(answer, issuer));
            // A challenge meant for another issuer's fingerprint is not signed, and neither is one
            // already expired.
            Assert.Throws<ArgumentException>(() => RecoverySignatures.Sign(Challenge(new string('0', 64)), key));
            var old = Challenge(LicensePolicy.Fingerprint(issuer)); old.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            Assert.Throws<ArgumentException>(() => RecoverySignatures.Sign(old, key));
            // A JSON null is invalid data, not an empty challenge.
            Assert.Throws<InvalidDataException>(() => BackupCompatibility.Decode<RecoveryChallenge>("null"));
        }
    }

    // Recovery window: opening a request file clears the confirmation ticked before it.
    [Fact]
    public void OpeningARecoveryRequestClearsTheConfirmation()
    {
        // The handler answers the recovery window when it appears. It ticks the confirmation,
        // picks the request file in the open dialog and records the state after loading.
        string file = Path.Combine(Folder(), "talep.ytreq"); File.WriteAllText(file, WireJson.Encode(Challenge(new string('b', 64)))); bool? ticked = null; string summary = null;
        RetailTests.Answer(f => f.Text == "Yayıncı / yetkili hesap kurtarma", f =>
        {
            var all = RetailTests.All(f).ToList(); var confirm = all.OfType<System.Windows.Forms.CheckBox>().Single(); confirm.Checked = true;
            RetailTests.Answer(o => o != f && o.Visible, o => { RetailTests.All(o).OfType<System.Windows.Forms.ComboBox>().First(c => c.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDown).Text = file; ((System.Windows.Forms.Button)o.AcceptButton).PerformClick(); });
            all.OfType<System.Windows.Forms.Button>().Single(x => x.Text == "Müşterinin talebini aç").PerformClick();
            // The tick must be gone, and the summary must show the tenant from the file.
            ticked = confirm.Checked; summary = all.OfType<System.Windows.Forms.TextBox>().Single().Text; f.Close();
        });
        OwnerRecoveryUI.Open(null);
        Assert.Contains("İşletme kodu: ACME", summary); Assert.False(ticked);
    }

    [Fact]
    public void AtomicWriteReplacesTheFileWhole()
    {
        string path = Path.Combine(Folder(), "a.ytreset");
        // A second, shorter write must replace the first completely.
        ArchiveFile.AtomicWrite(path, new byte[] { 1, 2, 3 }); ArchiveFile.AtomicWrite(path, new byte[] { 4 });
        Assert.Equal(new byte[] { 4 }, ArchiveFile.ReadFile(path));
        // No temporary file may remain beside the target.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }
}
