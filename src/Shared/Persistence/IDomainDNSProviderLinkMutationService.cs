using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence;

public interface IDomainDNSProviderLinkMutationService
{
  /// <summary>
  /// Provider ids linked to the domain.
  /// </summary>
  Task<IReadOnlyList<Guid>> ListProviderIdsByDomainAsync(string DNSName, CancellationToken ct = default);

  /// <param name="createZoneIfMissing">
  /// When true, allow a <c>zone_present=false</c> AXFR probe result to create the zone at the provider via
  /// the RNDC <c>addzone</c> driver. Only honoured for BIND / PowerDNS providers; other families ignore it.
  /// </param>
  Task<DNSDomainProviderLinkEntity> AttachAsync(
      string DNSName,
      Guid providerId,
      bool createZoneIfMissing = false,
      CancellationToken ct = default);

  /// <summary>
  /// Removes the link only; zone data at the provider is left.
  /// </summary>
  Task DetachAsync(string DNSName, Guid providerId, CancellationToken ct = default);
}
