/*
 * Describes a task that refreshes a certificate's CA status and round-trips it through JSON using
 * a source-generated context. A task starts with the certificate identity and its trigger.
 * WithResult keeps those and fills in the check outcome taken from a stored CA state.
 */
using System.Text.Json;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed class CertificateCaStatusRefreshTaskPayload
{
    public Guid   CertificateId    { get; init; }
    public string PrimaryDNSName   { get; init; } = string.Empty;
    public string Trigger          { get; init; } = "manual";
    public string? StatusKind      { get; init; }
    public DateTime? LastCheckedAtUtc { get; init; }
    public string? LastCheckError  { get; init; }

    public string ToJson()
        => JsonSerializer.Serialize(this, CertificateCaStatusRefreshTaskJsonContext.Default.CertificateCaStatusRefreshTaskPayload);

    /// <summary>
    /// Throws InvalidOperationException when the JSON deserialises to null or carries an empty
    /// CertificateId.
    /// </summary>
    public static CertificateCaStatusRefreshTaskPayload Deserialize(string json)
        => JsonSerializer.Deserialize(json, CertificateCaStatusRefreshTaskJsonContext.Default.CertificateCaStatusRefreshTaskPayload)
           is { } value && value.CertificateId != Guid.Empty
            ? value
            : throw new InvalidOperationException("Certificate CA status refresh task payload is invalid.");

    /// <summary>
    /// Returns a new payload instead of changing this one, because every property is init-only.
    /// </summary>
    public CertificateCaStatusRefreshTaskPayload WithResult(CertificateCaState state)
        => new()
        {
            CertificateId    = CertificateId,
            PrimaryDNSName   = PrimaryDNSName,
            Trigger          = Trigger,
            StatusKind       = state.StatusKind,
            LastCheckedAtUtc = state.LastCheckedAtUtc,
            LastCheckError   = state.LastCheckError,
        };
}

public sealed class CertificateCaStatusRefreshConflictException(string message) : InvalidOperationException(message);
