/*
 * Maps a DNSSEC check result to string status kinds and ranks them. Classify yields at most one
 * error kind and one DNSSEC kind. AlarmKinds and NeedsAttention select the same three kinds that
 * call for operator action. In AttentionSeverity, lower numbers are more urgent.
 */
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Classifies DNSSEC state into operator attention kinds.
/// </summary>
public static class DomainDnssecAttentionClassifier
{
    public static IReadOnlyList<string> Classify(
        string dnssecKind,
        string? lastCheckError,
        DateTime? lastCheckedAtUtc)
    {
        var kinds = new List<string>();
        if (!string.IsNullOrWhiteSpace(lastCheckError))
        {
            // A non-blank error always adds exactly one kind, chosen by DomainDnssecErrors.
            kinds.Add(DomainDnssecErrors.IsDelegationMisconfiguration(lastCheckError)
                ? "delegation_invalid"
                : "lookup_failed");
        }

        if (string.Equals(dnssecKind, "incomplete", StringComparison.Ordinal))
        {
            kinds.Add("dnssec_incomplete");
        }
        else if (string.Equals(dnssecKind, "enabled", StringComparison.Ordinal))
        {
            kinds.Add("dnssec_enabled");
        }
        else if (string.Equals(dnssecKind, "disabled", StringComparison.Ordinal))
        {
            kinds.Add("dnssec_disabled");
        }
        else if (string.Equals(dnssecKind, "unknown", StringComparison.Ordinal)
            && lastCheckedAtUtc is not null
            && string.IsNullOrWhiteSpace(lastCheckError))
        {
            // "unknown" counts only after a check has run without error; any unlisted dnssecKind
            // adds nothing.
            kinds.Add("dnssec_unknown");
        }

        return kinds;
    }

    /// <summary>
    /// Kinds that drive operator attention (incomplete DNSSEC, delegation and lookup errors).
    /// </summary>
    public static IReadOnlyList<string> AlarmKinds(IReadOnlyList<string> statusKinds)
    {
        // Distinct guards against caller-supplied repeats, keeping first-seen order.
        return statusKinds
            .Where(k => string.Equals(k, "dnssec_incomplete", StringComparison.Ordinal)
                || string.Equals(k, "delegation_invalid", StringComparison.Ordinal)
                || string.Equals(k, "lookup_failed", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public static int AttentionSeverity(IReadOnlyList<string> attentionKinds)
    {
        // Both an empty list and a list with no ranked kind, such as ["dnssec_enabled"], return 6.
        if (attentionKinds.Count == 0)
        {
            return 6;
        }

        // Checks run from most to least urgent, so ["dnssec_disabled","lookup_failed"] returns 0.
        if (attentionKinds.Contains("delegation_invalid"))
        {
            return 0;
        }

        if (attentionKinds.Contains("lookup_failed"))
        {
            return 0;
        }

        if (attentionKinds.Contains("dnssec_incomplete"))
        {
            return 1;
        }

        if (attentionKinds.Contains("dnssec_unknown"))
        {
            return 4;
        }

        if (attentionKinds.Contains("dnssec_disabled"))
        {
            return 5;
        }

        return 6;
    }

    /// <summary>
    /// True exactly when AlarmKinds would return a non-empty list.
    /// </summary>
    public static bool NeedsAttention(IReadOnlyList<string> kinds) =>
        kinds.Any(k =>
            string.Equals(k, "dnssec_incomplete", StringComparison.Ordinal)
            || string.Equals(k, "delegation_invalid", StringComparison.Ordinal)
            || string.Equals(k, "lookup_failed", StringComparison.Ordinal));
}
