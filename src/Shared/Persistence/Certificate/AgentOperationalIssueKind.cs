namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Machine codes for persisted agent operational issues (reachability and certificate sync).
/// </summary>
public static class AgentOperationalIssueKind
{
    /// <summary>
    /// Persisted machine codes. Renaming one would orphan issues already stored under the old code.
    /// </summary>
    public const string ReachabilityMesh = "reachability_mesh";

    public const string CertificateSync = "certificate_sync";
}
