/*
 * Decides whether a certificate needs reissuing because its key algorithm or subject attributes
 * differ from what is now desired. The algorithm is checked first. Subject fields are compared
 * only when the issued subject is known, and only for fields that the desired options set; the
 * common name is not compared.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Certificate;

/// <summary>
/// Detects whether an issued certificate no longer matches the desired subject or key algorithm.
/// </summary>
public static class CertificateIssuanceDrift
{
    public static bool HasSubjectOrAlgorithmDrift(
        ClientCsrSubjectOptions desired,
        CertificateKeyAlgorithmKind desiredAlgorithm,
        CsrSubjectFields? issuedSubject,
        CertificateKeyAlgorithmKind issuedAlgorithm)
    {
        if (HasAlgorithmDrift(desiredAlgorithm, issuedAlgorithm))
        {
            return true;
        }

        if (issuedSubject is null)
        {
            return false;
        }

        if (FieldDiffers(desired.Organization, issuedSubject.Organization))
        {
            return true;
        }

        if (FieldDiffers(desired.OrganizationalUnit, issuedSubject.OrganizationalUnit))
        {
            return true;
        }

        if (FieldDiffers(desired.Locality, issuedSubject.Locality))
        {
            return true;
        }

        if (FieldDiffers(desired.State, issuedSubject.StateOrProvince))
        {
            return true;
        }

        if (FieldDiffers(desired.Country, issuedSubject.Country))
        {
            return true;
        }

        return false;
    }

    private static bool HasAlgorithmDrift(CertificateKeyAlgorithmKind desired, CertificateKeyAlgorithmKind issued)
    {
        // The default enum value on either side is never counted as a mismatch.
        if (desired == default || issued == default)
        {
            return false;
        }

        return desired != issued;
    }

    private static bool FieldDiffers(string? desired, string? issued)
    {
        // Blank desired fields are ignored. Set fields are compared trimmed and
        // case-insensitively, so " Example Org " matches "example org", while a missing issued
        // value counts as different.
        if (string.IsNullOrWhiteSpace(desired))
        {
            return false;
        }

        return !string.Equals(desired.Trim(), issued?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
