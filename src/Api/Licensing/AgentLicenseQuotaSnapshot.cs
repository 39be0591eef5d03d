/*
 * Holds agent seat counts against the licensed limit and derives how many seats remain and whether
 * another agent may be added.
 */
namespace AlreLio.Api.Licensing;

public sealed class AgentLicenseQuotaSnapshot
{
    public bool Enforced { get; init; }
    public bool CertificatesProductEnabled { get; init; }

    public int MaxClientSeats { get; init; }
    public int UsedClientSeats { get; init; }

    public int RemainingClientSeats =>
        Enforced
            ? Math.Max(0, MaxClientSeats - UsedClientSeats)
            : int.MaxValue;

    /// <summary>
    /// When enforced, this needs the certificates product and a free seat, so Max 5 with Used 5
    /// gives false.
    /// </summary>
    public bool CanAddAgent =>
        !Enforced
        || (CertificatesProductEnabled && MaxClientSeats > 0 && UsedClientSeats < MaxClientSeats);
}
