/*
 * One page of domain list rows, with a flag saying whether more pages remain; Items defaults to
 * empty.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

internal sealed class OpenSrsDomainListPage
{
    public IReadOnlyList<OpenSrsDomainListItem> Items { get; init; } = [];

    public bool HasMorePages { get; init; }
}
