/*
 * Declares a DNSSEC lookup for one DNS name that returns a result object rather than a bool, so
 * callers read the details from DomainDnssecLookupResult.
 */
using AlreLio.Data.Persistence.Domain;
using ARSoft.Tools.Net.Dns;
using ARSoft.Tools.Net;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Net;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="AuthoritativeDnssecProbeProvider" />.</summary>
public interface IDomainDnssecLookup
{
    Task<DomainDnssecLookupResult> LookupAsync(string dnsName, CancellationToken ct = default);
}
