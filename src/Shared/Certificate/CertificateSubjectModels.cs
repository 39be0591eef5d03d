namespace AlreLio.Shared.Certificate;

/// <summary>Subject fields parsed from a PKCS #10 signing request (structured, not the raw DN string).</summary>
/// <param name="CommonName">CN — usually the agent hostname used for server leaf certificates.</param>
/// <param name="Organization">O.</param>
/// <param name="OrganizationalUnit">OU.</param>
/// <param name="Locality">L.</param>
/// <param name="StateOrProvince">ST or S.</param>
/// <param name="Country">C.</param>
/// <param name="EmailAddress">emailAddress / E when present in the DN.</param>
public sealed record CsrSubjectFields(
    string? CommonName,
    string? Organization,
    string? OrganizationalUnit,
    string? Locality,
    string? StateOrProvince,
    string? Country,
    string? EmailAddress
);

/// <summary>Public key shape from the CSR subject public key info.</summary>
/// <param name="Algorithm">Display algorithm name (e.g. RSA, ECDSA).</param>
/// <param name="KeySizeBits">Key size in bits for RSA/ECDSA, or null when unknown.</param>
public sealed record CsrPublicKeyInfo(string Algorithm, int? KeySizeBits);

/// <summary>Full structured view of a CSR for portal preview.</summary>
/// <param name="Subject">Parsed X.509 subject fields.</param>
/// <param name="PublicKey">Public key algorithm and size summary.</param>
public sealed record CsrSubjectInspection(CsrSubjectFields Subject, CsrPublicKeyInfo PublicKey);
