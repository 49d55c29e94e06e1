using System.Collections.Generic;

/// <summary>The e-document delivery archive of one tenant and provider, as a migration carries it.</summary>
public class EDeliveryState { public string Tenant, Provider; public List<EDeliveryRecord> Records = new List<EDeliveryRecord>(); }
