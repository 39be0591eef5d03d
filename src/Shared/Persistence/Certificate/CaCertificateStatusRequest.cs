using System;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Everything a CA implementation needs to answer "what is the validity status
/// of this certificate?" - the stored PEM carries the serial, issuer, and the
/// CA's own identifiers (e.g. a Digicert certificate id).
/// </summary>
public sealed record CaCertificateStatusRequest(
    Guid CertificateId,
    string PrimaryDNSName,
    string CertificatePem,
    DateTime NotAfterUtc);
