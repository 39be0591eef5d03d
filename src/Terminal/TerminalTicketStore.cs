/*
 * Issues single-use terminal tickets and keeps only their SHA-256 hashes in memory. Issue makes 32
 * random bytes into a URL-safe plain ticket, stores a copy of the draft under the ticket's hash
 * and returns the plain ticket to the caller. TryConsume hashes the presented ticket and removes
 * the entry before checking expiry, so each ticket can succeed at most once and an expired one is
 * dropped on its first use. TerminalTicketRecord carries the session details that a consumer needs
 * to find and bind the session.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using AlreLio.Shared.Api.Terminal;

namespace AlreLio.Terminal;

/// <summary>One-time terminal ticket row (hash at rest).</summary>
public sealed class TerminalTicketRecord
{
    public required Guid SessionId { get; init; }
    public required Guid IdHost { get; init; }
    public required Guid IdAgent { get; init; }
    public required string Command { get; init; }
    public required TerminalSessionMode Mode { get; init; }
    public required string OperatorUserId { get; init; }
    public required string TicketHash { get; init; }
    public required DateTime ExpiresAtUtc { get; init; }
    public int Cols { get; init; }
    public int Rows { get; init; }
}

/// <summary>Issues and consumes one-time terminal tickets in memory.</summary>
public sealed class TerminalTicketStore : ITerminalTicketStore
{
    /// <summary>
    /// Keys are lowercase hex SHA-256 digests, compared ordinally, and plain tickets are never
    /// stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, TerminalTicketRecord> _byHash = new(StringComparer.Ordinal);

    public (string PlainTicket, TerminalTicketRecord Record) Issue(TerminalTicketRecord draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (draft.SessionId == Guid.Empty)
            throw new ArgumentException("Session id is required.", nameof(draft));
        if (string.IsNullOrWhiteSpace(draft.Command))
            throw new ArgumentException("Command is required.", nameof(draft));

        // 32 random bytes give 44 Base64 characters with one '=' pad. Trimming the pad and
        // swapping '+' and '/' leaves a 43-character URL-safe ticket.
        var raw = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        var hash = Hash(raw);
        var record = new TerminalTicketRecord
        {
            SessionId = draft.SessionId,
            IdHost = draft.IdHost,
            IdAgent = draft.IdAgent,
            Command = draft.Command,
            Mode = draft.Mode,
            OperatorUserId = draft.OperatorUserId,
            TicketHash = hash,
            ExpiresAtUtc = draft.ExpiresAtUtc,
            Cols = draft.Cols,
            Rows = draft.Rows,
        };

        // A stored record is replaced only by an identical hash, which requires the same random
        // ticket.
        _byHash[hash] = record;
        return (raw, record);
    }

    public bool TryConsume(string ticket, out TerminalTicketRecord? record)
    {
        record = null;
        if (string.IsNullOrWhiteSpace(ticket))
            return false;

        var hash = Hash(ticket);
        // Removal comes before the expiry check, so a ticket is gone after its first attempt
        // whether or not it has expired.
        if (!_byHash.TryRemove(hash, out var found))
            return false;

        // A ticket is accepted while ExpiresAtUtc is not earlier than the current UTC time.
        if (found.ExpiresAtUtc < DateTime.UtcNow)
            return false;

        record = found;
        return true;
    }

    internal static string Hash(string ticket)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(ticket));
        // The lowercase hex output is 64 characters, which matches the keys written by Issue.
        return Convert.ToHexStringLower(bytes);
    }
}
