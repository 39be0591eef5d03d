/*
 * Maps stored domain registration state and attention summaries into API response records. A null
 * state becomes a placeholder response that reports an unknown transfer lock and the single status
 * "registration_incomplete". Its data availability is computed from empty inputs. For a stored
 * state, expiry fields are derived from the current UTC time, and contacts and availability are
 * mapped through private helpers. Two summary overloads fill the same response type.
 * AttentionSortKey ranks states by the classifier's severity.
 */
using System.ComponentModel.DataAnnotations;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Api.Endpoints.Management;

public sealed record DomainAttentionSummaryResponse(
    int TotalDomains,
    int NeedsAttention,
    int ExpiringSoon,
    int Expired,
    int TransferLockOff,
    int LookupFailed,
    int DnssecIncomplete,
    int DnssecLookupFailed);

public static class DomainRegistrationMapper
{
    public static DomainRegistrationStateResponse ToResponse(DomainRegistrationState? state)
    {
        // With no stored state there is nothing to read, so every field is filled with nulls,
        // false or empty collections.
        if (state is null)
        {
            DomainRegistrationDataAvailabilityResponse availability = ToAvailabilityResponse(
                DomainRegistrationDataAvailability.Compute(
                    null,
                    null,
                    "unknown",
                    Array.Empty<DomainRegistrationContactSnapshot>(),
                    null,
                    null,
                    null));

            return new DomainRegistrationStateResponse(
                null,
                null,
                null,
                false,
                false,
                "unknown",
                ["registration_incomplete"],
                null,
                null,
                null,
                Array.Empty<DomainRegistrationContactResponse>(),
                availability);
        }

        (
            int? daysUntilExpiration,
            bool isExpiringSoon,
            bool isExpired) = ComputeExpiryFields(state.ExpiresAtUtc, DateTime.UtcNow);

        // The expiry fields are recomputed from DateTime.UtcNow on every call, so the same stored
        // state gives a smaller day count on a later day.
        return new DomainRegistrationStateResponse(
            state.RegistrarName,
            state.ExpiresAtUtc,
            daysUntilExpiration,
            isExpiringSoon,
            isExpired,
            state.TransferLockKind,
            state.StatusKinds,
            state.ContactsChangedAlarmId,
            state.LastCheckedAtUtc,
            state.LastCheckError,
            state.Contacts.Select(ToContactResponse).ToArray(),
            ToAvailabilityResponse(DomainRegistrationDataAvailability.Compute(state)));
    }

    /// <summary>
    /// This summary source carries no DNSSEC counts, so both DNSSEC fields are reported as zero.
    /// </summary>
    public static DomainAttentionSummaryResponse ToSummaryResponse(DomainRegistrationAttentionSummary summary)
    {
        return new DomainAttentionSummaryResponse(
            TotalDomains: summary.TotalDomains,
            NeedsAttention: summary.NeedsAttention,
            ExpiringSoon: summary.ExpiringSoon,
            Expired: summary.Expired,
            TransferLockOff: summary.TransferLockOff,
            LookupFailed: summary.LookupFailed,
            DnssecIncomplete: 0,
            DnssecLookupFailed: 0);
    }

    /// <summary>
    /// The response's LookupFailed takes the registration lookup failure count, which keeps it
    /// separate from DNSSEC lookup failures.
    /// </summary>
    public static DomainAttentionSummaryResponse ToSummaryResponse(DomainAttentionSummary summary)
    {
        return new DomainAttentionSummaryResponse(
            TotalDomains: summary.TotalDomains,
            NeedsAttention: summary.NeedsAttention,
            ExpiringSoon: summary.ExpiringSoon,
            Expired: summary.Expired,
            TransferLockOff: summary.TransferLockOff,
            LookupFailed: summary.RegistrationLookupFailed,
            DnssecIncomplete: summary.DnssecIncomplete,
            DnssecLookupFailed: summary.DnssecLookupFailed);
    }

    /// <summary>
    /// A missing state is ranked as if its only status were "registration_incomplete", so it sorts
    /// by that status's severity.
    /// </summary>
    public static int AttentionSortKey(DomainRegistrationState? state)
    {
        return state is null
            ? DomainRegistrationAttentionClassifier.AttentionSeverity(["registration_incomplete"])
            : state.StatusKinds.Count == 0
                ? DomainRegistrationAttentionClassifier.AttentionSeverity(Array.Empty<string>())
                : DomainRegistrationAttentionClassifier.AttentionSeverity(state.StatusKinds);
    }

    private static DomainRegistrationContactResponse ToContactResponse(DomainRegistrationContactSnapshot contact)
    {
        return new DomainRegistrationContactResponse(
            contact.Role,
            contact.Email,
            contact.Organization,
            contact.DisplayName);
    }

    private static DomainRegistrationDataAvailabilityResponse ToAvailabilityResponse(
        DomainRegistrationDataAvailabilitySnapshot availability)
    {
        return new DomainRegistrationDataAvailabilityResponse(
            availability.IsMonitored,
            availability.HasRegistrar,
            availability.HasExpiry,
            availability.HasTransferLock,
            availability.HasRegistrant,
            availability.HasAdministrativeContact,
            availability.HasTechnicalContact);
    }

    /// <summary>
    /// Null expiry yields no day count, and the domain is treated as neither expiring soon nor
    /// expired.
    /// </summary>
    private static (int? DaysUntilExpiration, bool IsExpiringSoon, bool IsExpired) ComputeExpiryFields(
        DateTime? expiresAtUtc,
        DateTime utcNow)
    {
        if (!expiresAtUtc.HasValue)
        {
            return (null, false, false);
        }

        // Flooring rounds toward the earlier day. If the domain expires in 12 hours, 0.5 floors to
        // 0, which counts as expiring soon. If it expired one hour ago, about -0.04 floors to -1,
        // which counts as expired. The 60-day window includes 60, so a day count of 61 is neither
        // expiring soon nor expired.
        int days = (int)Math.Floor((expiresAtUtc.Value - utcNow).TotalDays);
        return (
            DaysUntilExpiration: days,
            IsExpiringSoon: days >= 0 && days <= 60,
            IsExpired: days < 0);
    }
}
