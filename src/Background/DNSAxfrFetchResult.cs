/*
 * Outcome of one zone transfer: success flag, mapped records, and a failure reason.
 */
using AlreLio.Shared.Persistence;

namespace AlreLio.Background;

internal readonly record struct DNSAxfrFetchResult(
    bool Ok,
    IReadOnlyList<DNSRecord> Records,
    string? FailureReason);
