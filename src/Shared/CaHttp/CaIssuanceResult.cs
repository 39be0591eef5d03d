/*
 * Reports whether a CA issuance succeeded, with an optional error message.
 */
namespace AlreLio.Shared.CaHttp;

public sealed class CaIssuanceResult
{
    public bool Succeeded { get; init; }

    public string? ErrorMessage { get; init; }
}
