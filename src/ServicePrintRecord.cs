using System;

/// <summary>The number and time under which a service delivery document was printed or saved.</summary>
public class ServicePrintRecord { public string PrintNo, Service; public DateTime Utc; }
