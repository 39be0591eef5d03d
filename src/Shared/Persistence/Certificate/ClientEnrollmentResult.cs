namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Management UI / bootstrap "register this machine" operation. Issues a client-auth leaf certificate and
/// persists an enabled <see cref="ClientRecord"/> plus operator state. The returned PEM and CA chain are
/// what the new Java agent uses for its first mTLS connection to <c>/agent/v1</c>.
/// </summary>
public sealed class ClientEnrollmentResult
{
    /// <summary>
    /// Identifies the persisted client record created by this enrollment.
    /// </summary>
    public required Guid ClientId { get; init; }
    public required string ClientCertificatePem { get; init; }
    public required string CaChainPem { get; init; }
    /// <summary>
    /// SHA-256 thumbprint of the issued leaf, for matching the presented mTLS certificate.
    /// </summary>
    public required string ThumbprintSha256 { get; init; }
    /// <summary>
    /// After this UTC instant the agent must hold a renewed certificate to keep connecting.
    /// </summary>
    public required DateTime NotAfterUtc { get; init; }
}
