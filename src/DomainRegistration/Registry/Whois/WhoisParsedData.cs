/*
 * Mutable result that the WHOIS parsers fill in. It counts as useful with a registrar, an expiry
 * or any contact; the transfer lock, which defaults to "unknown", never counts.
 */
namespace AlreLio.DomainRegistration.Registry.Whois;

internal sealed class WhoisParsedData
{
    public string? RegistrarName { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string TransferLockKind { get; set; } = "unknown";
    public List<RegistrationContact> Contacts { get; set; } = [];

    public bool HasUsefulData()
    {
        return !string.IsNullOrWhiteSpace(RegistrarName) || ExpiresAtUtc.HasValue || Contacts.Count > 0;
    }
}
