namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Manual issue subject payload before catalogue and agent reconciliation.
/// Primary DNS name must match the catalogue primary host when issue proceeds.
/// </summary>
public sealed class CertificateSubjectRequest
{
    /// <summary>
    /// Required. When issue proceeds, it must match the catalogue primary host.
    /// </summary>
    public required string PrimaryDNSName { get; init; }

    /// <summary>Reserved for future manual issue scoping; null until policy resolves the domain.</summary>
    public Guid? IdDNSDomain { get; init; }

    /// <summary>
    /// Defaults to empty, never null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> SubjectAlternativeNames { get; init; } = Array.Empty<string>();
}
