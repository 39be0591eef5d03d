namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Projected latest issued certificate for UI display.
/// </summary>
/// <param name="HasIssuedCertificate">True when a certificate observation exists.</param>
/// <param name="ExpiryDateUtc">Parsed expiry instant, or null when not derivable.</param>
/// <param name="DaysUntilExpiry">Whole days until expiry at response generation; negative when already expired.</param>
/// <param name="IsExpiringSoon">True when the certificate is close to expiry.</param>
/// <param name="ServerRetainsPrivateKey">Whether the server retained the issued private key.</param>
/// <param name="IssuedAtUtc">Timestamp of the latest issuance event, when known.</param>
/// <param name="KeyAlgorithm">Key algorithm of the issued certificate.</param>
/// <param name="CertificateThumbprintSha256">Thumbprint of the issued certificate.</param>
/// <param name="CsrPublicKeyThumbprintSha256">Thumbprint of the CSR public key.</param>
/// <param name="IssuedSubject">Subject fields from the latest CSR, when available.</param>
public sealed record CertificateLatestIssuedSummaryResponse(
    bool HasIssuedCertificate,
    DateTime? ExpiryDateUtc,
    int? DaysUntilExpiry,
    bool? IsExpiringSoon,
    bool ServerRetainsPrivateKey,
    DateTime? IssuedAtUtc,
    string KeyAlgorithm,
    string CertificateThumbprintSha256,
    string CsrPublicKeyThumbprintSha256,
    CertificateSubjectDetailResponse IssuedSubject);
