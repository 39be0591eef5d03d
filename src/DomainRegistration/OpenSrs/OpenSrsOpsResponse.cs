/*
 * Mutable holder for one parsed registrar response. Success means a code of exactly 200, and
 * attribute lookups ignore key case.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

internal sealed class OpenSrsOpsResponse
{
    public int? ResponseCode { get; init; }

    public string? ResponseText { get; init; }

    public string? Action { get; init; }

    public bool IsSuccess => ResponseCode == 200;

    public Dictionary<string, string> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, Dictionary<string, string>> NestedAttributes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}
