using System;
using System.Collections.Generic;

// Shared by the owner tool (which signs), the server (which verifies) and the client (which shows the licence).
public class LicenseGrant{public string Id,Tenant,IssuedTo;public DateTime StartsUtc;public DateTime? EndsUtc;public int MaxActiveUsers;public List<string> Modules=new List<string>();}
public class SignedLicense{public string Payload,Signature;}
public class LicenseInfo{public string IssuerFingerprint;public int IssuerKeyBits;public string Mode,Status,MaskedId,IssuedTo;public DateTime? EndsUtc;public int MaxActiveUsers;public List<string> Modules;public bool CanUse;}
