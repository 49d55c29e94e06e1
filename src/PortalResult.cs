using System;
/// <summary>What the server answers about the customer portal and a tracking link it made.</summary>
public sealed class PortalResult{public bool Configured;public string Url,Link,Pin;public DateTime? ExpiresUtc;}
/// <summary>The portal settings or tracking link request that an administrator sends.</summary>
public sealed class PortalCommand{public string Url,ApiKey,Note;public int Hours;}
