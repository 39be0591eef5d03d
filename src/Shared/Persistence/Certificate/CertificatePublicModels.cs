/*
 * Holds the public request-status shape, a rekey conflict exception, diagnostics that turn a
 * failed or denied status into readable next steps, and the revoke task payload with its JSON
 * round trip. BuildNextSteps takes the parent zone as a separate argument, so callers get it from
 * InferParentDNSZone first and pass it in. Advice comes from case-insensitive substring matches on
 * the free-text failure reason, so the wording of those reasons decides which advice appears.
 * ToJson and Deserialize share one serializer context, and Deserialize is where the payload is
 * checked.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed class CertificateRequestStatus
{
    public Guid RequestId { get; init; }
    public CertificateRequestStatusKind Status { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so the value can be passed straight to the diagnostics
    /// as a non-null name.
    /// </summary>
    public string PrimaryDNSName { get; init; } = string.Empty;
    public string? FailureReason { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
}

/// <summary>
/// Because it derives from InvalidOperationException, handlers that catch that base type also catch
/// rekey conflicts.
/// </summary>
public sealed class CertificateRekeyConflictException : InvalidOperationException
{
    public CertificateRekeyConflictException(string message)
        : base(message)
    {
    }
}

public static class CertificateRequestDiagnostics
{
    /// <summary>
    /// May return null, and BuildNextSteps treats null or whitespace as having no zone hint.
    /// </summary>
    public static string? InferParentDNSZone(string primaryDNSName) =>
        CertificateSubjectRequestBuilder.InferParentZoneName(primaryDNSName);

    public static IReadOnlyList<string> BuildNextSteps(
        CertificateRequestStatusKind status,
        string? failureReason,
        string primaryDNSName,
        string? inferredParentZone)
    {
        // Only Failed and Denied get suggestions; every other status returns an empty
        // list.
        if (status is not (CertificateRequestStatusKind.Failed or CertificateRequestStatusKind.Denied))
        {
            return [];
        }

        var steps = new List<string>();
        // A null reason becomes empty and matches no branch. A Failed request with no zone hint
        // therefore ends with only the retry fallback.
        var reason = failureReason ?? string.Empty;

        // The zone hint is added first, so when present it always leads the list.
        if (!string.IsNullOrWhiteSpace(inferredParentZone))
        {
            steps.Add(
                $"The parent DNS zone for \"{primaryDNSName}\" is \"{inferredParentZone}\". " +
                "That zone must exist in the DNS catalogue with at least one provider attached.");
        }

        // Only the first matching branch of this else-if chain adds advice, so branch order sets
        // priority. For example, a reason that mentions both "policy scope" and "key algorithm"
        // yields only the scope step.
        if (reason.Contains("no active policy grants", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("grant a policy", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(
                "Open Policies, select a policy with the issue action, and grant it to an agent group " +
                "that includes this agent.");
        }
        else if (reason.Contains("allow \"issue\"", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("allow the issue action", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(
                "Edit a policy granted to an agent group that includes this agent and enable the issue " +
                "action, or grant a different policy.");
        }
        else if (reason.Contains("policy scope", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("No granted policy matches", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(
                "Check policy scope (exact DNS name, name pattern, or DNS domain) matches this certificate name.");
        }
        else if (reason.Contains("does not manage DNS domain", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(
                "Add the parent DNS domain in the DNS or Certificates catalogue before issuing.");
        }
        else if (reason.Contains("No DNS providers are attached", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(
                "Open the DNS domain and attach at least one DNS provider that can publish TXT records.");
        }
        else if (reason.Contains("DNS records could not be pushed", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("DNS providers could not apply", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("Timed out waiting for DNS", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("ACME challenge record", StringComparison.OrdinalIgnoreCase))
        {
            // This is the only branch that adds two steps.
            steps.Add(
                "Open DNS providers for the parent zone, run a test/sync, and confirm TXT records can be published.");
            steps.Add(
                "For tests, use a CA profile with Let's Encrypt staging before production.");
        }
        else if (reason.Contains("DNS-01 authorization", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("rejected by the certificate authority", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(
                "Let's Encrypt could not validate the DNS-01 challenge. Confirm the _acme-challenge TXT record is " +
                "visible publicly (DNS propagation) and matches what AlreLio published.");
        }
        else if (reason.Contains("key source", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("client-supplied CSR", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("server-generated key", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add("Align agent key source and CSR submission with the policy key source setting.");
        }
        else if (reason.Contains("key algorithm", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add("Align agent key algorithm with the policy key algorithm setting.");
        }
        else if (reason.Contains("CA profile", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("CA backend", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add("Review the CA profile assigned by policy and confirm backends support this request.");
        }

        // The fallback counts the zone hint as a step, so a Failed request with an inferred zone
        // and an unmatched reason gets no retry advice; Denied never gets the fallback.
        if (steps.Count == 0 && status == CertificateRequestStatusKind.Failed)
        {
            steps.Add("Confirm DNS providers for the parent zone are healthy, then retry issuance from the agent.");
        }

        // A new list is built on each call and returned typed as IReadOnlyList.
        return steps;
    }
}

/// <summary>
/// Hub task payload for revoking a certificate.
/// </summary>
public sealed class CertificateRevokeTaskPayload
{
    /// <summary>
    /// Guid.Empty is the unset value that Deserialize rejects.
    /// </summary>
    public Guid CertificateId { get; init; }
    public string PrimaryDNSName { get; init; } = string.Empty;
    public string? RevocationReason { get; init; }

    /// <summary>
    /// Uses the typed metadata from CertificateRevokeTaskJsonContext, so property naming and
    /// options follow that context.
    /// </summary>
    public string ToJson() =>
        System.Text.Json.JsonSerializer.Serialize(this, CertificateRevokeTaskJsonContext.Default.CertificateRevokeTaskPayload);

    public static CertificateRevokeTaskPayload Deserialize(string json)
    {
        // Malformed JSON throws from the serializer before the check below. The literal null
        // yields a null payload.
        var payload = System.Text.Json.JsonSerializer.Deserialize<CertificateRevokeTaskPayload>(
            json,
            CertificateRevokeTaskJsonContext.Default.CertificateRevokeTaskPayload);
        // An object without CertificateId keeps Guid.Empty and is rejected here. PrimaryDNSName
        // and RevocationReason are not checked.
        if (payload is null || payload.CertificateId == Guid.Empty)
        {
            throw new InvalidOperationException("Certificate revoke task payload is invalid.");
        }

        return payload;
    }
}
