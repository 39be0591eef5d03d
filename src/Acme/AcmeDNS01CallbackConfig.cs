/*
 * Holds the callback URL and header token used for each DNS-01 callback request.
 */
namespace AlreLio.Acme;

public sealed class AcmeDNS01CallbackConfig
{
    public required string CallbackUrl { get; init; }
    public required string Token { get; init; }
}
