namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Fixed <see cref="DNSSyncApplyWorkflowOperationEntity.Kind"/> values for durable sync-apply commit
/// workflow rows.
/// </summary>
internal static class DNSZoneSyncApplyWorkflowOpKinds
{
    /// <summary>
    /// These strings are stored in durable workflow rows, so renaming one orphans rows already
    /// written.
    /// </summary>
    public const string DeleteOnProvider = "DeleteOnProvider";

    public const string AddOnProvider = "AddOnProvider";

    public const string UpdateTtlOnProvider = "UpdateTtlOnProvider";
}
