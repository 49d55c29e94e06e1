/*
 * Handles server-side user accounts with salted password hashes and a time-based one-time-code
 * second factor, and values stock by moving average. ServerUser hashes and checks passwords. Totp
 * makes and checks codes, and Verify returns the accepted counter so that passing it back as last
 * rejects that code or an earlier one. MovingAverageAnalysis.Build replays each stock item's
 * non-cancelled entries in date order, tracking quantity and total value. It marks the cost
 * unknown once any movement's cost cannot be derived.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

public class ServerUser
{
    public static readonly string[] Roles = { "Yönetici", "İşlem görevlisi", "Salt okunur", "Teknisyen", "Muhasebe" };
    public string Id, Tenant, Name, Role, Salt, Hash;
    public string MfaSecret;
    /// <summary>
    /// −1 lets any counter from 0 upward pass the first check.
    /// </summary>
    public long MfaLastCounter = -1;
    public List<string> RecoveryHashes = new List<string>();
    public bool Active = true;
    public int Version, Failures;
    public DateTime LockedUntil;
    public DateTime? AccessUntilUtc;

    public void SetPassword(string password)
    {
        if (password == null || password.Length < 6 || password.Length > 128) throw new ArgumentException("Parola 6–128 karakter olmalı.");
        // PBKDF2 with SHA-256, 210000 iterations and a 32-byte output, using a fresh base64 salt
        // on every change. Bumping Version and clearing failures and lockout go with each new
        // password.
        Salt = WireJson.Random(); using (var kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(Salt), 210000, HashAlgorithmName.SHA256)) Hash = Convert.ToBase64String(kdf.GetBytes(32));
        Version++; Failures = 0; LockedUntil = DateTime.MinValue;
    }
    public bool Verify(string password)
    {
        if (password == null || password.Length > 128) return false;
        byte[] expected = Convert.FromBase64String(Hash), actual; using (var kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(Salt), 210000, HashAlgorithmName.SHA256)) actual = kdf.GetBytes(32);
        // ORs every byte difference instead of returning at the first mismatch, so timing does not
        // show where the hashes differ.
        int diff = 0; for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i]; return diff == 0;
    }
    /// <summary>
    /// The public view leaves out the salt, hash, second-factor secret and recovery hashes.
    /// </summary>
    public UserInfo Public() { return new UserInfo { Id = Id, Name = Name, Role = Role, Active = Active, AccessUntilUtc = AccessUntilUtc }; }
}

public static class Totp
{
    /// <summary>
    /// Counts 30-second steps since the Unix epoch. For example, 95 s after the epoch gives counter
    /// 3.
    /// </summary>
    public static long Counter(DateTime utc) { return (long)(utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30; }

    public static string Code(byte[] secret, long counter, int digits = 6)
    {
        if (digits != 6 && digits != 8) throw new ArgumentException("OTP digit count");
        // Writes the counter big-endian into 8 bytes.
        var message = new byte[8]; for (int i = 7; i >= 0; i--) { message[i] = (byte)(counter & 0xff); counter >>= 8; }
        byte[] hash; using (var h = new HMACSHA1(secret)) hash = h.ComputeHash(message);
        // The low nibble of the last HMAC byte picks a 4-byte window. A SHA-1 hash has 20 bytes,
        // so offset + 3 is at most 18.
        int offset = hash[hash.Length - 1] & 0x0f;
        // Masks the top bit so the value is non-negative before the modulo, and the result is
        // zero-padded to the digit count.
        int value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        int otp = value % (digits == 6 ? 1000000 : 100000000);
        return otp.ToString(digits == 6 ? "D6" : "D8");
    }

    public static long? Verify(byte[] secret, string code, DateTime now, long last)
    {
        if (code == null || code.Length != 6 || code.Any(c => c < '0' || c > '9')) return null;
        long present = Counter(now);
        for (long offset = -1; offset <= 1; offset++)
        {
            // Checks the current step and one step on either side. It skips counters at or below
            // last so a used code cannot be replayed.
            long candidateCounter = present + offset; if (candidateCounter <= last) continue;
            string expected = Code(secret, candidateCounter);
            int diff = 0; for (int i = 0; i < 6; i++) diff |= expected[i] ^ code[i];
            if (diff == 0) return candidateCounter;
        }
        return null;
    }

    public static string Base32(byte[] bytes)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        int buffer = 0, bits = 0; StringBuilder builder = new StringBuilder();
        // Carries leftover bits in buffer and emits one character per 5 bits. For example, the
        // byte 0xFF gives '7' from its top 5 bits, then '4' from the remaining 3 bits shifted left
        // by 2. No '=' padding is added.
        foreach (byte b in bytes) { buffer = (buffer << 8) | b; bits += 8; while (bits >= 5) { bits -= 5; builder.Append(alphabet[(buffer >> bits) & 31]); } }
        if (bits > 0) builder.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return builder.ToString();
    }
}

internal class PendingMfa { public byte[] Secret; public DateTime Expires; public int Failures; }
public sealed class AverageInventoryRow
{
    public string Item, Name, Unit, Notice;
    public decimal Quantity;
    public decimal? UnitCost, Value;
}

public static class MovingAverageAnalysis
{
    /// <summary>
    /// Only the "Yönetici" role may run this, and only for a date up to today.
    /// </summary>
    public static List<AverageInventoryRow> Build(BusinessData d, DateTime through, string role, bool assumeOpening)
    {
        if (role != "Yönetici") throw new UnauthorizedAccessException("Maliyet analizi yalnız yöneticiye açıktır.");
        if (through.Date > DateTime.Today) throw new ArgumentException("Gelecek tarih seçilemez.");
        var rows = new List<AverageInventoryRow>();
        // An entry's position in the list breaks ties between entries with the same Date.
        // ToDictionary throws if two entries share an Id.
        var order = d.Entries.Select((e, i) => new { e.Id, Index = i }).ToDictionary(x => x.Id, x => x.Index);
        var movements = d.Entries.Where(e => !e.Cancelled && BusinessData.BusinessDay(e.Date) <= through.Date)
            .GroupBy(e => e.Item ?? "").ToDictionary(g => g.Key, g => g.OrderBy(e => e.Date).ThenBy(e => order[e.Id]).ToList());
        foreach (var p in d.Items.Where(p => !p.ServiceOnly))
        {
            // Value is only known ("exact") from the start when the opening quantity is zero. A
            // positive opening needs the product card cost and assumeOpening.
            decimal quantity = p.Opening, value = 0; bool exact = quantity == 0; string notice = "";
            if (quantity > 0)
            {
                var unit = BusinessData.ProductUnitCost(p);
                if (assumeOpening && unit.HasValue) { value = quantity * unit.Value; exact = true; notice = "Açılışta ürün kartı maliyeti varsayıldı."; }
                else notice = "Açılış stokunun tarihsel maliyeti doğrulanmadı.";
            }
            // Stores the average cost just before each sale, so a later sales return can bring the
            // goods back at that cost.
            var sales = new Dictionary<string, decimal?>();
            List<Entry> moves; if (!movements.TryGetValue(p.Id, out moves)) moves = new List<Entry>();
            foreach (var e in moves)
            {
                if (e.Type == "Alış")
                {
                    // Once stock has run to zero, a purchase restarts exact tracking even after
                    // the cost was unknown.
                    if (quantity == 0) { exact = true; value = 0; }
                    quantity += e.Qty; if (exact) value += e.NetAmount;
                }
                else if (e.Type == "Satış" || e.Type == "Alış iadesi" || e.Type == "Stok sayım çıkışı")
                {
                    // Example: 10 bought for 100, then a sale of 4 gives an average of 10, leaving
                    // value 60 for quantity 6.
                    decimal? priceBeforeSale = quantity > 0 && exact ? value / quantity : (decimal?)null;
                    if (e.Type == "Satış") sales[e.Id] = priceBeforeSale;
                    decimal? average = priceBeforeSale;
                    // A purchase return takes out goods at the original purchase's unit price, not
                    // the running average. Single throws unless exactly one entry matches
                    // ReturnOf.
                    if (e.Type == "Alış iadesi") { var purchase = d.Entries.Single(x => x.Id == e.ReturnOf); average = purchase.Qty > 0 ? purchase.NetAmount / purchase.Qty : (decimal?)null; }
                    quantity -= e.Qty;
                    if (exact && average.HasValue) { value -= average.Value * e.Qty; if (value < -0.005m) { exact = false; notice = "Alış iadesi sonrası maliyet dengesi ayrıca incelenmeli."; } }
                    else exact = false;
                    // Empty stock resets value and makes later movements exact again.
                    if (quantity == 0) { value = 0; exact = true; }
                }
                else if (e.Type == "Satış iadesi")
                {
                    decimal? kaynak;
                    bool found = sales.TryGetValue(e.ReturnOf, out kaynak);
                    if (quantity == 0 && found && kaynak.HasValue) { exact = true; value = 0; }
                    quantity += e.Qty;
                    if (exact && found && kaynak.HasValue) value += kaynak.Value * e.Qty;
                    else { exact = false; notice = "İadenin hesaplanabilir kaynak maliyeti yok."; }
                }
                else if (e.Type == "Stok sayım girişi" || e.Type == "Üretim" || BusinessData.ProductionTypes.Contains(e.Type))
                {
                    // Count-in and production-in types add quantity, and other production types
                    // remove it. Each one leaves the value unknown.
                    if (e.Type == "Stok sayım girişi" || e.Type == "Üretim" || e.Type == "Üretim girişi") quantity += e.Qty; else quantity -= e.Qty;
                    exact = false; notice = "Sayım / üretim girişinin dağıtılmış maliyeti bilinmiyor.";
                }
            }
            // Material consumed by production of other items is subtracted here, outside the
            // date-ordered replay.
            var consumed = d.Entries.Where(e => !e.Cancelled && e.Type == "Üretim" && e.Material == p.Id && BusinessData.BusinessDay(e.Date) <= through.Date).Sum(e => e.MaterialQty);
            if (consumed != 0) { quantity -= consumed; exact = false; notice = "Üretim tüketimi ayrı maliyet incelemesi gerektirir."; }
            // Only the last notice set survives. Value is clamped at zero and rounded to 2
            // decimals, unit cost to 4. Unit cost is 0 at zero exact quantity and null for a
            // negative quantity or an unknown cost.
            rows.Add(new AverageInventoryRow { Item = p.Id, Name = p.Name, Unit = p.Unit ?? "Adet", Quantity = quantity, Value = exact ? Math.Round(Math.Max(0, value), 2, MidpointRounding.AwayFromZero) : (decimal?)null, UnitCost = exact && quantity > 0 ? Math.Round(Math.Max(0, value) / quantity, 4, MidpointRounding.AwayFromZero) : (quantity == 0 && exact ? 0m : (decimal?)null), Notice = notice });
        }
        return rows;
    }
}
