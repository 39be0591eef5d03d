namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Outcome of a CA issuance / renewal attempt.
/// </summary>
public sealed class CaIssuanceOutcome
{
    public bool Succeeded { get; init; }

    public string? ErrorMessage { get; init; }

    public static CaIssuanceOutcome Ok() => new() { Succeeded = true };

    /// <summary>
    /// The message is stored as given; nothing here checks it for null or empty.
    /// </summary>
    public static CaIssuanceOutcome Fail(string message) =>
        new() { Succeeded = false, ErrorMessage = message };
}
