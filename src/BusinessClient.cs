using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// The signed-in client's side of the shared server: every call goes over TLS to the server of
/// Profile, whose certificate must carry the pinned fingerprint. Current is the tenant's data at the
/// last revision that this client read or committed.
/// </summary>
public class BusinessClient
{
    public ConnectionProfile Profile;
    public string Name, Role, UserId, BranchId, Error;
    string token;
    /// <summary>The session token; setting one makes this the signed-in session of its server and tenant.</summary>
    public string Token { get { return token; } set { token = value; if (value != null) lock (signedIn) signedIn[Key(Profile)] = this; } }
    public string DeviceId = Environment.MachineName;
    public ServerSnapshot Current;
    public LicenseInfo License;
    /// <summary>The last answer that Require accepted.</summary>
    public ApiResponse Last;

    /// <summary>Refuses a profile that cannot be used, so callers can test a profile by constructing a client.</summary>
    public BusinessClient(ConnectionProfile profile)
    {
        if (profile == null) throw new ArgumentException("Bağlantı profili yok.");
        profile.Check(); Profile = profile;
    }

    public BusinessData Data { get { return Current == null ? null : Current.Data; } }
    public string Business { get { return Data == null ? null : Data.Business; } }
    public UserInfo User { get { return new UserInfo { Id = UserId, Name = Name, Role = Role, Active = true }; } }
    public AuthenticatedUser AuthenticatedUser { get { return new AuthenticatedUser { UserId = UserId, UserName = Name, Role = Role }; } }

    /// <summary>Sends one request and returns the server's answer, refused or not. Transport faults throw.</summary>
    public ApiResponse Call(ApiRequest q)
    {
        q.Tenant = Profile.Tenant; if (q.Token == null) q.Token = Token; if (q.DeviceId == null) q.DeviceId = DeviceId;
        using (var tcp = new TcpClient())
        {
            var connect = tcp.ConnectAsync(Profile.Host, Profile.Port);
            if (!connect.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Sunucuya bağlanılamadı: " + Profile.Host + ":" + Profile.Port);
            tcp.ReceiveTimeout = 300000; tcp.SendTimeout = 300000;
            string seen = null;
            using (var tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => { seen = certificate == null ? null : ServerWire.Fingerprint(certificate); return ServerWire.SameFingerprint(seen, Profile.Fingerprint); }))
            {
                try { tls.AuthenticateAsClient(Profile.Host, null, ServerWire.Protocols, false); }
                catch (Exception ex) { if (seen != null && !ServerWire.SameFingerprint(seen, Profile.Fingerprint)) throw new System.Security.Authentication.AuthenticationException("Sunucu kimliği bağlantı profilindekiyle aynı değil."); throw new System.Security.Authentication.AuthenticationException("Güvenli bağlantı kurulamadı: " + ex.Message); }
                ServerWire.Write(tls, q);
                return ServerWire.Read<ApiResponse>(tls);
            }
        }
    }
    /// <summary>Like Call, but a refusal throws with the server's message.</summary>
    public ApiResponse Require(ApiRequest q)
    {
        var r = Call(q); r.Validate(); Last = r; return r;
    }
    public Task<ApiResponse> RequestAsync(ApiRequest q) { return Task.Run(() => Require(q)); }
    public byte[] Bytes(ApiRequest q, int limit)
    {
        var r = Require(q);
        if (r.File == null) throw new InvalidOperationException("Sunucu dosya döndürmedi.");
        if (r.File.Length > limit) throw new InvalidOperationException("Dosya sınırı aşıldı.");
        return r.File;
    }

    public void Login(string user, string password, string mfa)
    {
        var r = Call(new ApiRequest { Op = "login", Name = user, Pin = password, MfaCode = mfa, RequestId = Guid.NewGuid().ToString("N") });
        if (!r.Ok) throw new InvalidOperationException(r.Error ?? r.Code);
        Accept(r);
    }
    /// <summary>Takes the session that a login or a remembered resume answered with.</summary>
    public void Accept(ApiResponse r) { Token = r.Token; Name = r.Name; Role = r.Role; UserId = r.UserId; BranchId = r.BranchId; Current = r.Snapshot; License = r.License; }
    static readonly Dictionary<string, BusinessClient> signedIn = new Dictionary<string, BusinessClient>();
    static string Key(ConnectionProfile p) { return (p.Host ?? "").ToLowerInvariant() + "|" + p.Port + "|" + p.Tenant + "|" + (p.Fingerprint ?? "").ToUpperInvariant(); }
    /// <summary>The session that signed in last to this server and tenant in this program, or null.</summary>
    public static BusinessClient SignedIn(ConnectionProfile p) { BusinessClient c; lock (signedIn) return p != null && signedIn.TryGetValue(Key(p), out c) && c.Token != null ? c : null; }
    public ServerSnapshot Read() { Current = Require(new ApiRequest { Op = "read" }).Snapshot; return Current; }
    public void Logout() { try { Call(new ApiRequest { Op = "logout" }); } finally { Token = null; } }

    /// <summary>Commits the whole data at the current revision; on refusal keeps the message in Error.</summary>
    public bool Save(BusinessData data)
    {
        Error = null;
        var r = Call(new ApiRequest { Op = "commit", Data = WireJson.Clone(data), RequestId = Guid.NewGuid().ToString("N"), Revision = Current == null ? 0 : Current.Revision });
        if (!r.Ok) { Error = r.Error; return false; }
        Current = r.Snapshot; return true;
    }
    /// <summary>Cancels the trade plan with this id on the server's data; false when the plan may not be cancelled.</summary>
    public bool CancelPlan(string planId)
    {
        var copy = WireJson.Clone(Read().Data);
        try { copy.CancelPlan(planId); } catch (Exception ex) { Error = ex.Message; return false; }
        return Save(copy);
    }

    public List<WarehouseCard> Warehouses() { return Data == null ? new List<WarehouseCard>() : Data.Warehouses; }

    /// <summary>A new party card, written on the server's current data.</summary>
    public void AddParty(string name, string type, string group, string contact, string phone, string email, string address, string office, string tax, string city, string district, string notes, decimal limit)
    {
        Change(d => d.Parties.Add(Party(new PartyCard { Id = "CR-" + Guid.NewGuid().ToString("N").Substring(0, 8) }, name, type, group, contact, phone, email, address, office, tax, city, district, notes, limit)));
    }
    public void UpdateParty(string id, string name, string type, string group, string contact, string phone, string email, string address, string office, string tax, string city, string district, string notes, decimal limit)
    {
        Change(d => { var p = d.Parties.FirstOrDefault(x => x.Id == id); if (p == null) throw new ArgumentException("Cari kart bulunamadı: " + id); Party(p, name, type, group, contact, phone, email, address, office, tax, city, district, notes, limit); });
    }
    static PartyCard Party(PartyCard p, string name, string type, string group, string contact, string phone, string email, string address, string office, string tax, string city, string district, string notes, decimal limit)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Cari adı gerekli.");
        p.Name = name.Trim(); p.Type = type; p.GroupName = group; p.Contact = contact; p.Phone = phone; p.Email = email; p.Address = address; p.TaxOffice = office; p.TaxNumber = tax; p.City = city; p.District = district; p.Notes = notes; p.CreditLimit = limit;
        return p;
    }
    /// <summary>The price change of every item of the category and brand (null: all), previewed on the server's current data.</summary>
    public BulkPricePlan BulkPricePreview(string category, string brand, decimal rate)
    {
        var d = Read().Data;
        return BulkPricePlan.Create(d, Chosen(d, category, brand), rate);
    }
    /// <summary>The items of the category and brand; the filter lists' first choice "Tümü" (or none) takes every item.</summary>
    static IEnumerable<string> Chosen(BusinessData d, string category, string brand)
    {
        Func<string, string, bool> fits = (value, filter) => filter == null || filter == "Tümü" || (value ?? "") == filter;
        return d.Items.Where(x => fits(x.Category, category) && fits(x.Brand, brand)).Select(x => x.Id);
    }
    /// <summary>Applies the previewed change only when it still gives the count and totals that were shown.</summary>
    public void BulkPrice(BulkPriceApplyRequest request)
    {
        Change(d =>
        {
            var plan = BulkPricePlan.Create(d, Chosen(d, request.Category, request.Brand), request.Rate);
            if (plan.Rows.Count != request.ExpectedCount || plan.OldTotal != request.ExpectedOldTotal || plan.NewTotal != request.ExpectedNewTotal) throw new InvalidOperationException("Önizlemeden sonra fiyatlar değişti. Yeniden önizleyin.");
            plan.Apply(d, Role);
        });
    }
    /// <summary>Records an income or expense on the server's current data.</summary>
    public void ReplaceOtherFinance(OtherFinanceInput input)
    {
        if (input == null || input.Amount <= 0) throw new ArgumentException("Tutar sıfırdan büyük olmalı.");
        Change(d => d.OtherFinanceTransactions.Add(new OtherFinanceTransaction { Id = "GG-" + Guid.NewGuid().ToString("N").Substring(0, 8), Kind = input.Kind, Account = input.Account, Description = input.Description, Date = input.DocumentDate, RecordedAt = DateTime.Now, Amount = input.Amount }));
    }
    /// <summary>Applies a change to a fresh copy of the server's data and commits it; a refusal throws.</summary>
    void Change(Action<BusinessData> change)
    {
        var copy = WireJson.Clone(Read().Data); change(copy); copy.Validate();
        if (!Save(copy)) throw new InvalidOperationException(Error);
    }
}

/// <summary>The signed-in user as the session knows it.</summary>
public class AuthenticatedUser { public string UserId, UserName, Role; }
