namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Subject distinguished name fields ready for API consumers (no parsing of raw TEXT subjects).
/// </summary>
/// <param name="CommonName">Common Name (CN), or empty string when missing.</param>
/// <param name="Organization">Organization (O).</param>
/// <param name="OrganizationalUnit">Organizational unit (OU).</param>
/// <param name="Locality">Locality (L).</param>
/// <param name="StateOrProvince">State or province (ST).</param>
/// <param name="Country">Country (C).</param>
/// <param name="EmailAddress">Email address (E) if present in the subject.</param>
public sealed record CertificateSubjectDetailResponse(
    string CommonName,
    string Organization,
    string OrganizationalUnit,
    string Locality,
    string StateOrProvince,
    string Country,
    string EmailAddress);
