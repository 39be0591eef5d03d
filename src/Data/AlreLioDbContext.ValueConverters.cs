/*
 * Maps enum values to lowercase snake_case strings for storage through EF Core and maps the stored
 * text back. Most enums get a hand-written pair: a Persist method that switches on the member and
 * a Parse method that matches the text and falls back to a default member, so unexpected text
 * never throws. Two enums use the generic SnakeCaseConverter, which builds the text from the
 * member name and does throw on text it cannot match. The converter factories wrap a Persist/Parse
 * pair as the two directions of an EF Core ValueConverter. Writing a value and reading it back
 * returns the same member only for members that have their own case.
 */
using System;
using System.Linq.Expressions;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AlreLio.Data
{
    public sealed partial class AlreLioDbContext : DbContext
    {
        /// <summary>
        /// Any member without its own case is written as "none", so it reads back as None rather
        /// than as itself.
        /// </summary>
        private static string PersistDNSSyncAppliedDbChange(DNSSyncAppliedDbChange v) =>
            v switch
            {
                DNSSyncAppliedDbChange.RecordAdded => "record_added",
                DNSSyncAppliedDbChange.RecordSoftDeleted => "record_soft_deleted",
                DNSSyncAppliedDbChange.RecordUpdated => "record_updated",
                _ => "none"
            };

        /// <summary>
        /// Matching is ordinal and exact, so "Record_Added", " record_added" or "none" all fall
        /// through to None.
        /// </summary>
        private static DNSSyncAppliedDbChange ParseDNSSyncAppliedDbChange(string v) =>
            string.Equals(v, "record_added", StringComparison.Ordinal)
                ? DNSSyncAppliedDbChange.RecordAdded
                : string.Equals(v, "record_soft_deleted", StringComparison.Ordinal)
                    ? DNSSyncAppliedDbChange.RecordSoftDeleted
                    : string.Equals(v, "record_updated", StringComparison.Ordinal)
                        ? DNSSyncAppliedDbChange.RecordUpdated
                        : DNSSyncAppliedDbChange.None;

        /// <summary>
        /// Stores a member as its snake_case name ("rolled_back", "keep_db"); reading drops the
        /// underscores and matches member names ignoring case, so unknown text throws.
        /// </summary>
        private static ValueConverter<T, string> SnakeCaseConverter<T>() where T : struct, Enum =>
            new(
                v => AlreLio.Data.Persistence.Atlas.AtlasEnumStorage.ToSnake(v),
                v => Enum.Parse<T>(v.Replace("_", string.Empty), true));

        /// <summary>
        /// The stored text comes from AtlasEnumStorage.ToSnake; reading depends on the member name,
        /// with underscores removed, still matching it ignoring case.
        /// </summary>
        private static ValueConverter<SyncApplyState, string> SyncApplyStateConverter() =>
            SnakeCaseConverter<SyncApplyState>();

        private static ValueConverter<DNSSyncDecisionChoice, string> DNSSyncDecisionChoiceConverter() =>
            SnakeCaseConverter<DNSSyncDecisionChoice>();

        /// <summary>
        /// EF Core uses the first lambda to write and the second to read. The pair round-trips only
        /// the three named members; everything else becomes None.
        /// </summary>
        private static ValueConverter<DNSSyncAppliedDbChange, string> DNSSyncAppliedDbChangeConverter() =>
            new(
                v => PersistDNSSyncAppliedDbChange(v),
                v => ParseDNSSyncAppliedDbChange(v));

        /// <summary>
        /// Pairs the persist and parse methods defined below. Any member other than Pending, Done
        /// or Failed is written as "not_pushed" and read back as NotPushed.
        /// </summary>
        private static ValueConverter<DNSSyncProviderOutcomeState, string> DNSSyncProviderOutcomeStateConverter() =>
            new(
                v => PersistDNSSyncProviderOutcomeState(v),
                v => ParseDNSSyncProviderOutcomeState(v));

        private static string PersistDNSSyncProviderOutcomeState(DNSSyncProviderOutcomeState v) =>
            v switch
            {
                DNSSyncProviderOutcomeState.Pending => "pending",
                DNSSyncProviderOutcomeState.Done => "done",
                DNSSyncProviderOutcomeState.Failed => "failed",
                _ => "not_pushed"
            };

        /// <summary>
        /// Unrecognised text, including any casing variant such as "Done", reads as NotPushed
        /// rather than failing.
        /// </summary>
        private static DNSSyncProviderOutcomeState ParseDNSSyncProviderOutcomeState(string v) =>
            string.Equals(v, "pending", StringComparison.Ordinal)
                ? DNSSyncProviderOutcomeState.Pending
                : string.Equals(v, "done", StringComparison.Ordinal)
                    ? DNSSyncProviderOutcomeState.Done
                    : string.Equals(v, "failed", StringComparison.Ordinal)
                        ? DNSSyncProviderOutcomeState.Failed
                        : DNSSyncProviderOutcomeState.NotPushed;

        /// <summary>
        /// Only Remove and UpdateTtl have their own strings. Every other member, Add included, is
        /// written as "add".
        /// </summary>
        private static ValueConverter<DNSZoneApplyOpType, string> DNSZoneApplyOpTypeConverter() =>
            new(
                v => PersistDNSZoneApplyOpType(v),
                v => ParseDNSZoneApplyOpType(v));

        private static string PersistDNSZoneApplyOpType(DNSZoneApplyOpType v) =>
            v switch
            {
                DNSZoneApplyOpType.Remove => "remove",
                DNSZoneApplyOpType.UpdateTtl => "update_ttl",
                _ => "add"
            };

        /// <summary>
        /// Add is the fallback for every string except "remove" and "update_ttl". For example,
        /// "add", "UPDATE_TTL" and an empty string all read as Add.
        /// </summary>
        private static DNSZoneApplyOpType ParseDNSZoneApplyOpType(string v) =>
            string.Equals(v, "remove", StringComparison.Ordinal)
                ? DNSZoneApplyOpType.Remove
                : string.Equals(v, "update_ttl", StringComparison.Ordinal)
                    ? DNSZoneApplyOpType.UpdateTtl
                    : DNSZoneApplyOpType.Add;

        /// <summary>
        /// Unlisted members are stored as "pending" and return as Pending.
        /// </summary>
        private static ValueConverter<DNSZoneApplyOpState, string> DNSZoneApplyOpStateConverter() =>
            new(
                v => PersistDNSZoneApplyOpState(v),
                v => ParseDNSZoneApplyOpState(v));

        /// <summary>
        /// InFlight is written with an underscore, and the parser below must use the same spelling,
        /// "in_flight", to read it back.
        /// </summary>
        private static string PersistDNSZoneApplyOpState(DNSZoneApplyOpState v) =>
            v switch
            {
                DNSZoneApplyOpState.InFlight => "in_flight",
                DNSZoneApplyOpState.Done => "done",
                DNSZoneApplyOpState.Failed => "failed",
                _ => "pending"
            };

        /// <summary>
        /// A row holding "inflight" or "In_Flight" would read back as Pending, because only exact
        /// ordinal matches are recognised.
        /// </summary>
        private static DNSZoneApplyOpState ParseDNSZoneApplyOpState(string v) =>
            string.Equals(v, "in_flight", StringComparison.Ordinal)
                ? DNSZoneApplyOpState.InFlight
                : string.Equals(v, "done", StringComparison.Ordinal)
                    ? DNSZoneApplyOpState.Done
                    : string.Equals(v, "failed", StringComparison.Ordinal)
                        ? DNSZoneApplyOpState.Failed
                        : DNSZoneApplyOpState.Pending;

        /// <summary>
        /// Running, Succeeded and Failed get their own strings; every other member is written as
        /// "none".
        /// </summary>
        private static string PersistExternalSyncStatus(DNSProviderSyncStatus value) =>
            value switch
            {
                DNSProviderSyncStatus.Running => "running",
                DNSProviderSyncStatus.Succeeded => "succeeded",
                DNSProviderSyncStatus.Failed => "failed",
                _ => "none"
            };

        /// <summary>
        /// Exact ordinal matching. Any other text, such as "none" or "Running", reads as None.
        /// </summary>
        private static DNSProviderSyncStatus ParseExternalSyncStatus(string persisted) =>
            string.Equals(persisted, "running", StringComparison.Ordinal)
                ? DNSProviderSyncStatus.Running
                : string.Equals(persisted, "succeeded", StringComparison.Ordinal)
                    ? DNSProviderSyncStatus.Succeeded
                    : string.Equals(persisted, "failed", StringComparison.Ordinal)
                        ? DNSProviderSyncStatus.Failed
                        : DNSProviderSyncStatus.None;

        /// <summary>
        /// Only FullControl is written as "full_control"; every other member collapses to
        /// "zone_only". ParseProviderCapabilityKind at the end of the file reverses this.
        /// </summary>
        private static string PersistProviderCapabilityKind(DNSProviderControlCapabilityKind v) =>
            v == DNSProviderControlCapabilityKind.FullControl ? "full_control" : "zone_only";

        /// <summary>
        /// ServerGenerated is the default in both directions, so unknown members are written as
        /// "server_generated" and unknown text reads as ServerGenerated.
        /// </summary>
        private static string PersistCertificateKeySource(CertificateKeySourceKind v) =>
            v switch
            {
                CertificateKeySourceKind.ClientSupplied => "client_supplied",
                CertificateKeySourceKind.Either => "either",
                _ => "server_generated"
            };

        /// <summary>
        /// Unlike the custody and algorithm parsers, this one neither trims nor lowercases, so
        /// "Either" reads as ServerGenerated.
        /// </summary>
        private static CertificateKeySourceKind ParseCertificateKeySource(string v) =>
            string.Equals(v, "client_supplied", StringComparison.Ordinal)
                ? CertificateKeySourceKind.ClientSupplied
                : string.Equals(v, "either", StringComparison.Ordinal)
                    ? CertificateKeySourceKind.Either
                    : CertificateKeySourceKind.ServerGenerated;

        /// <summary>
        /// TpmPreferred appears both as its own case and as the fallback, so unlisted members are
        /// also stored as "tpm_preferred".
        /// </summary>
        private static string PersistCertificateKeyCustody(CertificateKeyCustodyKind v) =>
            v switch
            {
                CertificateKeyCustodyKind.TpmRequired => "tpm_required",
                CertificateKeyCustodyKind.TpmPreferred => "tpm_preferred",
                CertificateKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
                CertificateKeyCustodyKind.SoftwareSealed => "software_sealed",
                CertificateKeyCustodyKind.Either => "either",
                _ => "tpm_preferred"
            };

        /// <summary>
        /// Trims and lowercases with the invariant culture before matching. For example, "
        /// TPM_Required " becomes "tpm_required" and reads as TpmRequired. Anything else falls back
        /// to TpmPreferred, matching the persist side's default.
        /// </summary>
        private static CertificateKeyCustodyKind ParseCertificateKeyCustody(string v) =>
            v.Trim().ToLowerInvariant() switch
            {
                "tpm_required" => CertificateKeyCustodyKind.TpmRequired,
                "tpm_preferred" => CertificateKeyCustodyKind.TpmPreferred,
                "tpm_wrapped_disk" => CertificateKeyCustodyKind.TpmWrappedDisk,
                "software_sealed" => CertificateKeyCustodyKind.SoftwareSealed,
                "either" => CertificateKeyCustodyKind.Either,
                _ => CertificateKeyCustodyKind.TpmPreferred
            };

        /// <summary>
        /// Either is the fallback for unlisted members, so "either" is also the stored form of
        /// Either itself.
        /// </summary>
        private static string PersistCertificateKeyAlgorithm(CertificateKeyAlgorithmKind v) =>
            v switch
            {
                CertificateKeyAlgorithmKind.Rsa2048 => "rsa_2048",
                CertificateKeyAlgorithmKind.Rsa4096 => "rsa_4096",
                CertificateKeyAlgorithmKind.EcdsaP256 => "ecdsa_p256",
                CertificateKeyAlgorithmKind.EcdsaP384 => "ecdsa_p384",
                CertificateKeyAlgorithmKind.EcdsaP521 => "ecdsa_p521",
                _ => "either"
            };

        /// <summary>
        /// Normalises the text as the custody parser does: " RSA_4096" reads as Rsa4096, while
        /// unmatched text such as "rsa4096" reads as Either.
        /// </summary>
        private static CertificateKeyAlgorithmKind ParseCertificateKeyAlgorithm(string v) =>
            v.Trim().ToLowerInvariant() switch
            {
                "rsa_2048" => CertificateKeyAlgorithmKind.Rsa2048,
                "rsa_4096" => CertificateKeyAlgorithmKind.Rsa4096,
                "ecdsa_p256" => CertificateKeyAlgorithmKind.EcdsaP256,
                "ecdsa_p384" => CertificateKeyAlgorithmKind.EcdsaP384,
                "ecdsa_p521" => CertificateKeyAlgorithmKind.EcdsaP521,
                _ => CertificateKeyAlgorithmKind.Either
            };

        /// <summary>
        /// Five statuses have explicit strings; Pending and any other member are written as
        /// "pending".
        /// </summary>
        private static string PersistCertificateRequestStatus(CertificateRequestStatusKind v) =>
            v switch
            {
                CertificateRequestStatusKind.Validating => "validating",
                CertificateRequestStatusKind.Issuing => "issuing",
                CertificateRequestStatusKind.Issued => "issued",
                CertificateRequestStatusKind.Failed => "failed",
                CertificateRequestStatusKind.Denied => "denied",
                _ => "pending"
            };

        /// <summary>
        /// The checks run in order with exact ordinal comparison. For example, "issued" matches at
        /// the third test, while "Issued" fails all five and reads as Pending.
        /// </summary>
        private static CertificateRequestStatusKind ParseCertificateRequestStatus(string v) =>
            string.Equals(v, "validating", StringComparison.Ordinal)
                ? CertificateRequestStatusKind.Validating
                : string.Equals(v, "issuing", StringComparison.Ordinal)
                    ? CertificateRequestStatusKind.Issuing
                    : string.Equals(v, "issued", StringComparison.Ordinal)
                        ? CertificateRequestStatusKind.Issued
                        : string.Equals(v, "failed", StringComparison.Ordinal)
                            ? CertificateRequestStatusKind.Failed
                            : string.Equals(v, "denied", StringComparison.Ordinal)
                                ? CertificateRequestStatusKind.Denied
                                : CertificateRequestStatusKind.Pending;

        /// <summary>
        /// Delegates to the enum's own ToStorageValue extension, so the stored strings for this
        /// kind are defined beside the enum.
        /// </summary>
        private static string PersistCertificateOperationalStatus(CertificateOperationalStatusKind v) =>
            v.ToStorageValue();

        /// <summary>
        /// Reading uses the matching FromStorageValue so that both directions share one mapping.
        /// </summary>
        private static CertificateOperationalStatusKind ParseCertificateOperationalStatus(string v) =>
            CertificateOperationalStatusKindExtensions.FromStorageValue(v);

        /// <summary>
        /// Writing uses the enum's ToStorageValue extension, like the operational status.
        /// </summary>
        private static string PersistCertificateSuccessorKind(CertificateSuccessorKind v) =>
            v.ToStorageValue();

        /// <summary>
        /// Returns a nullable kind, so a stored string can map to no value. Callers and the mapped
        /// property must therefore allow null.
        /// </summary>
        private static CertificateSuccessorKind? ParseCertificateSuccessorKind(string v) =>
            CertificateSuccessorKindExtensions.FromStorageValue(v);

        /// <summary>
        /// Exact ordinal match on "full_control"; every other string, including "Full_Control",
        /// reads as ZoneOnly.
        /// </summary>
        private static DNSProviderControlCapabilityKind ParseProviderCapabilityKind(string v) =>
            string.Equals(v, "full_control", StringComparison.Ordinal)
                ? DNSProviderControlCapabilityKind.FullControl
                : DNSProviderControlCapabilityKind.ZoneOnly;
    }
}
