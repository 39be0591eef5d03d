/*
 * Converts management API request records into the persistence-layer request types by passing each
 * field, in order, to the target constructor. No validation or defaulting happens here beyond the
 * record's own defaults.
 */
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Api.Endpoints.Management
{
    /// <summary>
    /// Optional members default to null and VerifyConnection defaults to false, so callers may omit
    /// them.
    /// </summary>
    public sealed record UpdateDNSProviderManagementRequest(string ServerAddress, string Credential, bool UpdateCredential,
        string TsigAlgorithm, string? TsigKeyName = null, string? Name = null, string? CapabilityKind = null,
        int? RndcPort = null, string? VerifyWithDNSName = null, bool VerifyConnection = false);

    internal static class DNSManagementRequestMapping
    {
        /// <summary>
        /// Record create and update carry the same five fields in the same order.
        /// </summary>
        internal static CreateDNSRecordRequest ToCommand(CreateDNSRecordManagementRequest request)
        {
            return new CreateDNSRecordRequest(request.Name, request.RecordType, request.Content, request.TtlSeconds,
                request.Priority);
        }

        internal static UpdateDNSRecordRequest ToCommand(UpdateDNSRecordManagementRequest request)
        {
            return new UpdateDNSRecordRequest(request.Name, request.RecordType, request.Content, request.TtlSeconds,
                request.Priority);
        }

        /// <summary>
        /// Argument order follows CreateDNSProviderRequest's constructor, where VerifyWithDNSName
        /// comes before CapabilityKind. Several parameters are strings, so swapping positions would
        /// still compile but would put values in the wrong fields.
        /// </summary>
        internal static CreateDNSProviderRequest ToCommand(CreateDNSProviderManagementRequest request)
        {
            return new CreateDNSProviderRequest(request.ProviderType, request.ServerAddress, request.Credential,
                request.TsigAlgorithm, request.TsigKeyName, request.Name, request.VerifyWithDNSName,
                request.CapabilityKind,
                request.RndcPort);
        }

        /// <summary>
        /// This constructor takes CapabilityKind and RndcPort before VerifyWithDNSName, unlike the
        /// create mapping, so edits to one mapping cannot simply be copied into the other.
        /// </summary>
        internal static UpdateDNSProviderRequest ToCommand(UpdateDNSProviderManagementRequest request)
        {
            return new UpdateDNSProviderRequest(request.ServerAddress, request.Credential, request.UpdateCredential,
                request.TsigAlgorithm, request.TsigKeyName, request.Name, request.CapabilityKind, request.RndcPort,
                request.VerifyWithDNSName, request.VerifyConnection);
        }
    }
}
