/*
 * Fetches a whole DNS zone by AXFR and turns the answer into catalogue records. FetchAsync
 * resolves the server address, sends either an unsigned transfer or one signed with a TSIG key
 * parsed from a "keyName:base64Secret" credential, checks the response code and hands the answer
 * section to MapRecords. MapRecords drops TSIG and DNSSEC records and the closing SOA, makes owner
 * names relative to the zone, and moves the MX preference into its own field. Failures inside the
 * transfer come back as a result with Ok false and a reason instead of an exception.
 */
using System.Net.Sockets;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using AlreLio.Persistence;
using AlreLio.Shared.Diagnostics;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

internal static class DNSAxfrRecordsFetcher
{
    public static async Task<DNSAxfrFetchResult> FetchAsync(
        string zoneDNSName,
        string serverHostOrIp,
        string tsigAlgorithm,
        string credential,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Resolution and zone-name parsing both happen before the try block, so an unresolvable
        // server gets its own message and a parse failure of the zone name is not turned into a
        // result.
        var server = await ResolveAddressAsync(serverHostOrIp.Trim(), cancellationToken).ConfigureAwait(false);
        if (server is null)
        {
            logger.LogWarning("Could not resolve DNS server address \"{Server}\" for zone transfer of {Zone}.", serverHostOrIp, zoneDNSName);
            return FailFetch("DNS server address could not be resolved.");
        }

        // Whitespace and a trailing dot are removed first, so " example.com. " becomes
        // "example.com".
        var zone = DomainName.Parse(NormalizeZoneName(zoneDNSName));

        try
        {
            // The client is disposed when the try block exits; 120_000 is the query timeout handed
            // to it.
            using var client = new DnsClient(server, 120_000);

            DnsMessage response;
            // A blank or whitespace-only credential means an unsigned transfer; any other value
            // must parse as a TSIG credential, or the fetch fails without contacting the server.
            if (string.IsNullOrWhiteSpace(credential))
            {
                var anon = await client.ResolveAsync(
                        zone,
                        RecordType.Axfr,
                        RecordClass.INet,
                        new DnsQueryOptions(),
                        cancellationToken)
                    .ConfigureAwait(false);
                if (anon is null)
                {
                    logger.LogWarning("AXFR for zone {Zone} returned no response.", zoneDNSName);
                    return FailFetch("AXFR returned no response from the server.");
                }

                response = anon;
            }
            else
            {
                if (!TryParseTsig(credential.Trim(), tsigAlgorithm, logger, out var keyName, out var mac, out var algorithm))
                {
                    return FailFetch("TSIG credential is missing or invalid for AXFR.");
                }

                // The signed path builds the query by hand so TSigOptions can be attached before
                // sending.
                var query = new DnsMessage { IsQuery = true, OperationCode = OperationCode.Query };
                query.Questions.Add(new DnsQuestion(zone, RecordType.Axfr, RecordClass.INet));
                // The TSIG record carries the current UTC time, a five-minute fudge window, the
                // query's own transaction ID as original ID, and the decoded secret as its last
                // argument; key name and algorithm must match the server's key definition for the
                // transfer to be accepted.
                query.TSigOptions = new TSigRecord(
                    keyName,
                    algorithm,
                    DateTime.UtcNow,
                    TimeSpan.FromMinutes(5),
                    query.TransactionID,
                    ReturnCode.NoError,
                    null,
                    mac);

                var signed = await client.SendMessageAsync(query, cancellationToken).ConfigureAwait(false);
                if (signed is null)
                {
                    logger.LogWarning("AXFR (TSIG) for zone {Zone} returned no response.", zoneDNSName);
                    return FailFetch("AXFR (TSIG) returned no response from the server.");
                }

                response = signed;
            }

            // Any non-success RCODE, such as a refusal from a server that does not allow transfers
            // to this client, becomes a failed result that names the code.
            if (response.ReturnCode != ReturnCode.NoError)
            {
                logger.LogWarning(
                    "AXFR for zone {Zone} from {Server} failed with RCODE {Code}.",
                    zoneDNSName,
                    server.HostOrIPv6(),
                    response.ReturnCode);
                return FailFetch($"AXFR refused or failed (DNS RCODE {response.ReturnCode}).");
            }

            return new DNSAxfrFetchResult(true, MapRecords(response, zoneDNSName, logger), null);
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or IOException)
        {
            // Socket, timeout and I/O errors get the network-specific description; everything
            // else, including a cancellation raised inside the try, falls to the general handler
            // below and also becomes a failed result.
            var detail = OperatorLogDiagnostics.DescribeNetworkFailure(ex);
            logger.LogWarning(
                "AXFR for zone {Zone} from {Server} failed: {Detail}.",
                zoneDNSName,
                server.HostOrIPv6(),
                detail);
            return FailFetch($"Network error during AXFR: {detail}.");
        }
        catch (Exception ex)
        {
            var detail = OperatorLogDiagnostics.DescribeFailure(ex);
            logger.LogWarning(
                "AXFR for zone {Zone} from {Server} failed: {Detail}.",
                zoneDNSName,
                server.HostOrIPv6(),
                detail);
            return FailFetch($"AXFR failed: {detail}.");
        }
    }

    /// <summary>
    /// Failed results carry an empty record list, so callers can read Records without checking Ok
    /// first.
    /// </summary>
    private static DNSAxfrFetchResult FailFetch(string failureReason)
        => new(false, Array.Empty<DNSRecord>(), failureReason);

    private static IReadOnlyList<DNSRecord> MapRecords(
        DnsMessage response,
        string zoneDNSName,
        ILogger logger)
    {
        // First pass only notes where SOA records sit. A transfer starts and ends with the zone's
        // SOA, so for answers [SOA, A, MX, SOA] the indices are [0, 3], the trailing index is 3
        // and only the first SOA is kept; with a single SOA the trailing index stays -1 and
        // nothing is dropped.
        var soaSerialAnswerIndices = new List<int>();
        for (var i = 0; i < response.AnswerRecords.Count; i++)
        {
            var rr = response.AnswerRecords[i];
            // TSIG records are transport signatures, not zone data, so both passes skip them.
            if (rr is TSigRecord)
            {
                continue;
            }

            if (DNSZoneRecordClassifier.NormalizeType(rr.RecordType.ToString()) == "SOA")
            {
                soaSerialAnswerIndices.Add(i);
            }
        }

        var soaSerialCount = soaSerialAnswerIndices.Count;
        var trailingSerialIndex = soaSerialCount > 1 ? soaSerialAnswerIndices[^1] : -1;

        var records = new List<DNSRecord>();
        for (var i = 0; i < response.AnswerRecords.Count; i++)
        {
            var rr = response.AnswerRecords[i];
            if (rr is TSigRecord)
            {
                continue;
            }

            var typeLabel = rr.RecordType.ToString();
            // DNSSEC records (signatures, denial-of-existence, keys and delegation signers) are
            // matched by their enum names and left out of the result.
            if (typeLabel is "RrSig" or "Nsec" or "Nsec3" or "DnsKey" or "Ds")
            {
                continue;
            }

            var normalizedType = DNSZoneRecordClassifier.NormalizeType(typeLabel);
            if (normalizedType == "SOA" && soaSerialCount > 1 && i == trailingSerialIndex)
            {
                continue;
            }

            // Owner names arrive fully qualified and are made relative to the zone by the
            // classifier.
            var name = DNSZoneRecordClassifier.ToRelativeOwnerFromZoneFqdn(rr.Name.ToString(), zoneDNSName);
            var content = FormatRecordData(rr);
            int? priority = null;
            // FormatRecordData renders MX as "preference exchange", for example "10
            // mail.example.com."; when the codec splits that, the number goes into priority and
            // the rest stays as content. If the split fails, the combined text is kept and
            // priority stays null.
            if (normalizedType == "MX"
                && MxRecordPriorityCodec.TrySplitWireValue(content, out var stripped, out var unwrapped))
            {
                priority = stripped;
                content = unwrapped;
            }

            // Types without a text mapping can end up with empty content; such records are logged
            // at debug level and dropped instead of stored blank.
            if (string.IsNullOrWhiteSpace(content))
            {
                logger.LogDebug(
                    "Skipping AXFR record {Name} {Type} (no textual content mapping).",
                    name,
                    normalizedType);
                continue;
            }

            var ttl = rr.TimeToLive;
            records.Add(new DNSRecord(name, normalizedType, content, ttl, priority));
        }

        return records;
    }

    /// <summary>
    /// Runs MapRecords unchanged, so the mapping can be exercised with a hand-built DnsMessage and
    /// no network transfer.
    /// </summary>
    internal static IReadOnlyList<DNSRecord> MapRecordsForTest(
        DnsMessage response,
        string zoneDNSName,
        ILogger logger)
        => MapRecords(response, zoneDNSName, logger);

    /// <summary>
    /// Returns the RDATA payload from an <see cref="DnsRecordBase"/>, stripped of the owner/name and
    /// TTL columns that ARSoft's catch-all <see cref="UnknownRecord"/> <c>ToString</c> includes.
    /// </summary>
    internal static string FormatRecordData(DnsRecordBase r)
        => r switch
        {
            ARecord a => a.Address.ToString(),
            AaaaRecord a => a.Address.ToString(),
            CNameRecord c => c.CanonicalName.ToString(),
            MxRecord m => $"{m.Preference} {m.ExchangeDomainName}",
            NsRecord ns => ns.NameServer.ToString(),
            PtrRecord p => p.PointerDomainName.ToString(),
            TxtRecord t => string.Join(" ", t.TextParts),
            SrvRecord srv => $"{srv.Priority} {srv.Weight} {srv.Port} {srv.Target}",
            CAARecord caa => $"{caa.Flags} {caa.Tag} {caa.Value}",
            _ => r.ToString().Split('\t', StringSplitOptions.None).LastOrDefault()?.Trim() ?? string.Empty,
        };

    private static string NormalizeZoneName(string DNSName) => DNSName.Trim().TrimEnd('.');

    /// <summary>
    /// A literal IPv4 or IPv6 address is used directly; otherwise the name is looked up and the
    /// first IPv4 or IPv6 address in the returned order wins. Any lookup exception, cancellation
    /// included, yields null, which FetchAsync reports as an unresolvable server.
    /// </summary>
    private static async Task<System.Net.IPAddress?> ResolveAddressAsync(string hostOrIp, CancellationToken ct)
    {
        if (System.Net.IPAddress.TryParse(hostOrIp, out var literal))
        {
            return literal;
        }

        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(hostOrIp, ct).ConfigureAwait(false);
            return addresses.FirstOrDefault(
                a => a.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6);
        }
        catch
        {
            return null;
        }
    }

    private static bool TryParseTsig(
        string credential,
        string? tsigAlgorithm,
        ILogger logger,
        out DomainName keyName,
        out byte[] mac,
        out TSigAlgorithm algorithm)
    {
        // Out parameters get placeholder values first because they must be assigned on every
        // return path, the false ones included.
        keyName = DomainName.Root;
        mac = Array.Empty<byte>();
        algorithm = TSigAlgorithm.Sha256;

        // BIND-style credential only: "keyName:base64Secret" (RFC 8945 key name over the wire).
        var text = credential.AsSpan();
        var colon = text.IndexOf(':');
        // The split is on the first colon; no colon, a colon at position 0 (empty key name) or at
        // the last position (empty secret) is rejected, so ":abc", "key:" and a bare secret all
        // fail.
        if (colon <= 0 || colon >= text.Length - 1)
        {
            logger.LogWarning(
                "TSIG credential for zone transfer must be \"keyName:base64Secret\" where keyName matches the key statement in BIND named.conf. Bare Base64-only secrets are not accepted. Zone transfer skipped.");
            return false;
        }

        var namePart = text[..colon].ToString().Trim();
        var secretPart = text[(colon + 1)..].ToString().Trim();
        try
        {
            keyName = DomainName.Parse(namePart);
            // Convert.FromBase64String throws FormatException on an invalid secret, which becomes
            // a false return below.
            mac = Convert.FromBase64String(secretPart);
        }
        catch (FormatException ex)
        {
            logger.LogWarning(ex, "TSIG credential must be \"keyName:base64Secret\" with valid Base64 secret after the colon. Zone transfer skipped.");
            return false;
        }

        // The algorithm is resolved only after the key parses; the credential text never carries
        // it.
        algorithm = MapTsigAlgorithm(tsigAlgorithm);
        return true;
    }

    /// <summary>
    /// Matching trims and ignores case, so " HMAC-SHA512 " maps to Sha512; null, blank or
    /// unrecognised names fall back to Sha256, the same default TryParseTsig starts with.
    /// </summary>
    private static TSigAlgorithm MapTsigAlgorithm(string? a)
        => a?.Trim().ToLowerInvariant() switch
        {
            "hmac-md5" => TSigAlgorithm.Md5,
            "hmac-sha1" => TSigAlgorithm.Sha1,
            "hmac-sha224" => TSigAlgorithm.Sha224,
            "hmac-sha256" => TSigAlgorithm.Sha256,
            "hmac-sha384" => TSigAlgorithm.Sha384,
            "hmac-sha512" => TSigAlgorithm.Sha512,
            _ => TSigAlgorithm.Sha256,
        };
}

/// <summary>
/// Formats server addresses for the log messages above through IPAddress.ToString.
/// </summary>
internal static class IpFormatting
{
    internal static string HostOrIPv6(this System.Net.IPAddress a)
    {
        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return a.ToString();
        }

        return a.ToString();
    }
}
