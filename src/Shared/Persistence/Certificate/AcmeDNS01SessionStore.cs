using System;
using System.Collections.Concurrent;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Tokenised sessions that bind the PKI server's DNS-01 hook to the parent
/// DNS name it should help validate, plus (optionally) a primary DNS name.
/// Tokens expire after <see cref="SessionLifetime"/>.
/// </summary>
public sealed class AcmeDNS01SessionStore
{
    /// <summary>
    /// Expiry is fixed at creation; validating a token does not extend its lifetime.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(2);

    private sealed record SessionEntry(
        string ParentDNSName,
        string? PrimaryDNSName,
        DateTime ExpiresAtUtc);

    /// <summary>
    /// Ordinal comparer makes token lookup case-sensitive, so an upper-cased token does not match.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionEntry> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a session binding an opaque token to the parent DNS name
    /// and, optionally, the primary DNS name.
    /// </summary>
    public string CreateSession(string parentDNSName, string? primaryDNSName = null)
    {
        // Whitespace-only parent names are rejected here; the primary name is instead normalised
        // to null.
        if (string.IsNullOrWhiteSpace(parentDNSName))
            throw new ArgumentException("parentDNSName is required.", nameof(parentDNSName));

        // Format "N" gives 32 hex digits with no hyphens, matched later with ordinal comparison.
        var token = Guid.NewGuid().ToString("N");
        // Indexer assignment overwrites on a duplicate token rather than throwing.
        _sessions[token] = new SessionEntry(
            ParentDNSName: parentDNSName.Trim(),
            PrimaryDNSName: string.IsNullOrWhiteSpace(primaryDNSName) ? null : primaryDNSName.Trim(),
            ExpiresAtUtc: DateTime.UtcNow.Add(SessionLifetime));
        return token;
    }

    /// <summary>True when <paramref name="token"/> matches a live, unexpired session.</summary>
    public bool TryValidate(string token, out string parentDNSName)
    {
        parentDNSName = "";
        if (string.IsNullOrWhiteSpace(token)) return false;
        if (!_sessions.TryGetValue(token, out var session)) return false;
        // Expired entries are removed only when their token is presented again; unused ones stay
        // in memory.
        if (session.ExpiresAtUtc < DateTime.UtcNow)
        {
            // Removal ignores the result, so two concurrent validations of an expired token both
            // return false safely.
            _sessions.TryRemove(token, out _);
            return false;
        }
        parentDNSName = session.ParentDNSName;
        return true;
    }
}
