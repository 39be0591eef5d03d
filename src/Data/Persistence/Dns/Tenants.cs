namespace AlreLio.Data.Persistence.Dns;

/// <summary>Well-known values for <c>tenant_id</c> columns and middleware.</summary>
public static class Tenants
{
    /// <summary>
    /// Stored in tenant_id columns, so the value must stay stable for existing rows to match.
    /// </summary>
    public const string Default = "default";

    /// <summary>Used for platform-owned catalogue rows (e.g. <c>/dev</c> task enqueue) before a management tenant is supplied.</summary>
    public const string System = "system";
}
