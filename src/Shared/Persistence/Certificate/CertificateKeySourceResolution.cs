/*
 * Picks the key source that applies to a certificate and tests key material against it. The value
 * returned by ResolveEffectiveKeySource is the effective source that
 * MaterialMatchesEffectiveKeySource compares material with.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Merges Certificates feature and policy key-source requirements.
/// </summary>
public static class CertificateKeySourceResolution
{
    /// <summary>
    /// The catalogue side wins outright, with no strictness ranking. For example, catalogue
    /// ServerGenerated with policy ClientSupplied resolves to ServerGenerated. The policy side
    /// counts only when the catalogue side is Either.
    /// </summary>
    public static CertificateKeySourceKind ResolveEffectiveKeySource(
        CertificateKeySourceKind catalogueKeySource,
        CertificateKeySourceKind policyKeySource)
    {
        if (catalogueKeySource != CertificateKeySourceKind.Either)
        {
            return catalogueKeySource;
        }

        if (policyKeySource != CertificateKeySourceKind.Either)
        {
            return policyKeySource;
        }

        // When both sides are Either the result stays Either, which then matches any material.
        return CertificateKeySourceKind.Either;
    }

    public static bool MaterialMatchesEffectiveKeySource(
        CertificateKeySourceKind materialKeySource,
        CertificateKeySourceKind effectiveKeySource)
    {
        // Either and any unlisted effective source accept every material source.
        return effectiveKeySource switch
        {
            CertificateKeySourceKind.Either => true,
            CertificateKeySourceKind.ServerGenerated => materialKeySource == CertificateKeySourceKind.ServerGenerated,
            CertificateKeySourceKind.ClientSupplied => materialKeySource == CertificateKeySourceKind.ClientSupplied,
            _ => true,
        };
    }
}
