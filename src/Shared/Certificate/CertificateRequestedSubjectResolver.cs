/*
 * Prefers the subject read from a stored CSR. When the CSR is blank or cannot be inspected, it
 * builds the subject from the policy defaults merged with agent overrides and the primary DNS
 * name.
 */
namespace AlreLio.Shared.Certificate;

/// <summary>
/// Resolves the subject a certificate was requested with.
/// </summary>
public static class CertificateRequestedSubjectResolver
{
    public static CsrSubjectFields Resolve(
        string? csrPem,
        CsrSubjectDefaults? policyDefaults,
        CsrSubjectDefaults? agentOverrides,
        string primaryDNSName)
    {
        if (!string.IsNullOrWhiteSpace(csrPem) && CsrSubjectInspector.TryInspect(csrPem, out CsrSubjectInspection inspection, out _))
        {
            return inspection.Subject;
        }

        return CsrSubjectInspector.FromSubjectOptions(ClientCsrSubjectOptions.Merge(policyDefaults, agentOverrides, primaryDNSName));
    }
}
