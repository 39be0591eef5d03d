/*
 * One decision inside a sync apply, scoped to one provider and one rrset name, type and value. It
 * holds the chosen action, JSON pre-images, the provider outcome state and message, the database
 * change applied, and an optional record id.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class DNSSyncApplyDecisionEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSSyncApply { get; set; }

    public DNSSyncApplyEntity? DNSSyncApply { get; set; }

    public Guid IdDNSProvider { get; set; }

    public DNSProviderEntity? DNSProvider { get; set; }

    public string RrsetName { get; set; } = string.Empty;

    public string RrsetType { get; set; } = string.Empty;

    public string ValueContent { get; set; } = string.Empty;

    public DNSSyncDecisionChoice Choice { get; set; }

    /// <summary>
    /// The database and observed pre-images are stored separately as nullable JSON text, so either
    /// can be absent.
    /// </summary>
    public string? PreImageDbValueJson { get; set; }

    public string? PreImageObservedValueJson { get; set; }

    /// <summary>FK to <see cref="DNSZoneApplyOpEntity"/> when provider work is enqueued; null for skip/adopt or rows committed with <see cref="DNSSyncApplyDecisionEntity.IdDNSRecord"/>.</summary>
    public Guid? IdDNSZoneApplyOp { get; set; }

    public DNSZoneApplyOpEntity? ProviderOp { get; set; }

    /// <summary>
    /// The provider outcome is tracked separately from AppliedDbChange below, so a database change
    /// and the provider result each have their own state.
    /// </summary>
    public DNSSyncProviderOutcomeState ProviderOutcomeState { get; set; }

    public string? ProviderOutcomeMessage { get; set; }

    public DNSSyncAppliedDbChange AppliedDbChange { get; set; }

    /// <summary>
    /// Only the id is stored; this entity has no navigation property for the record.
    /// </summary>
    public Guid? IdDNSRecord { get; set; }
}
