/*
 * Holds the result of a CA revocation attempt, built through Ok or Fail so the success flag, time
 * and error always agree.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public sealed record CaRevocationOutcome(
    bool Succeeded,
    DateTime? RevokedAtUtc,
    string? ErrorMessage)
{
    /// <summary>
    /// Without an explicit time, the revocation is stamped with the current UTC clock when the
    /// outcome is built.
    /// </summary>
    public static CaRevocationOutcome Ok(DateTime? revokedAtUtc = null)
        => new(Succeeded: true, RevokedAtUtc: revokedAtUtc ?? DateTime.UtcNow, ErrorMessage: null);

    public static CaRevocationOutcome Fail(string errorMessage)
        => new(Succeeded: false, RevokedAtUtc: null, ErrorMessage: errorMessage);
}
