namespace AlreLio.Data.Persistence;

/// <summary>Auto-resolve and operator-resolve rules per source/kind.</summary>
public static class OperatorAlarmPolicies
{
    /// <summary>True when reconcile may set an open alarm to <c>resolved_auto</c>.</summary>
    public static bool AllowsAutoResolve(string sourceKind, string alarmKind)
    {
        // For domain registration, "contacts_changed" is left open until an operator resolves it.
        // Every other kind from that source auto-resolves.
        if (string.Equals(sourceKind, "domain_registration", StringComparison.Ordinal)
            && alarmKind != "contacts_changed")
        {
            return true;
        }

        if (string.Equals(sourceKind, "agent_operational", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>True for kinds the operator may dismiss manually.</summary>
    public static bool AllowsOperatorResolve(string sourceKind, string alarmKind)
    {
        // This is the exact complement of the domain registration exception in AllowsAutoResolve.
        return string.Equals(sourceKind, "domain_registration", StringComparison.Ordinal)
            && alarmKind == "contacts_changed";
    }
}
