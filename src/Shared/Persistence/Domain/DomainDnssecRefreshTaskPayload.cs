/*
 * Carries a DNSSEC refresh task as JSON through the source-generated DomainDnssecJsonContext. A
 * task starts with the domain identity and its trigger. WithResult then builds a new payload from
 * a checked DomainDnssecState and keeps only the trigger from the original.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Domain
{
    public sealed class DomainDnssecRefreshTaskPayload
    {
        public Guid DomainId { get; set; }
        public string DNSName { get; set; } = string.Empty;
        public string Trigger { get; set; } = "scheduled";

        /// <summary>
        /// These DNSSEC result fields stay null until WithResult or the deserialized JSON supplies
        /// them.
        /// </summary>
        public string? DnssecKind { get; set; }
        public bool? HasDnskey { get; set; }
        public bool? HasDs { get; set; }
        /// <summary>
        /// Defaults to null despite the non-nullable type, so read it only on payloads built by
        /// WithResult or from JSON that carries it.
        /// </summary>
        public IReadOnlyList<string> StatusKinds { get; set; } = null!;

        public string ToJson() => System.Text.Json.JsonSerializer.Serialize(
            this,
            DomainDnssecJsonContext.Default.DomainDnssecRefreshTaskPayload);

        /// <summary>
        /// Throws InvalidOperationException when the JSON deserializes to null, as the literal null
        /// does.
        /// </summary>
        public static DomainDnssecRefreshTaskPayload Deserialize(string json)
            => System.Text.Json.JsonSerializer.Deserialize(
                json,
                DomainDnssecJsonContext.Default.DomainDnssecRefreshTaskPayload)
               ?? throw new InvalidOperationException("Invalid domain DNSSEC refresh task payload.");

        /// <summary>
        /// DomainId and DNSName come from the state, not from this payload, so the state wins if
        /// they differ.
        /// </summary>
        public DomainDnssecRefreshTaskPayload WithResult(DomainDnssecState state) => new()
        {
            DomainId = state.IdDNSDomain,
            DNSName = state.DNSName,
            Trigger = Trigger,
            DnssecKind = state.DnssecKind,
            HasDnskey = state.HasDnskey,
            HasDs = state.HasDs,
            StatusKinds = state.StatusKinds
        };
    }
}
