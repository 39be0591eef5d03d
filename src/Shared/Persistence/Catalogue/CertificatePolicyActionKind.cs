namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Actions a certificate policy allows; stored as an integer (allowed_actions), so the bits must
/// not be renumbered.
/// </summary>
[Flags]
public enum CertificatePolicyActionKind
{
    None = 0,
    Download = 1,
    Issue = 2,
    Renew = 4,
}
