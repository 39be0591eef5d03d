/*
 * Row holding one product instance id and its creation time, with no links.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Seat-distribution install identity for licensing.</summary>
public sealed class LicensingInstallEntity
{
    public Guid Id { get; set; }

    public Guid ProductInstanceId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
