/// <summary>The pending write of İşlemi doğrula: whose it is and the request that may have been applied.</summary>
public class PendingWrite { public string User, Tenant, Fingerprint; public ApiRequest Request; }
