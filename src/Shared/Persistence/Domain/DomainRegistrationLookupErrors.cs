namespace AlreLio.Shared.Persistence.Domain
{
    /// <summary>Well-known <c>dns_domain.last_check_error</c> values for registration lookups.</summary>
    public static class DomainRegistrationLookupErrors
    {
        /// <summary>No RDAP or registry-operator identity is available for this TLD.</summary>
        public const string UnsupportedTldMessage = "Registration lookup is not available for this TLD.";

        /// <summary>The registry authoritatively does not know this registered domain.</summary>
        public const string NotFoundMessage = "No registration record was found for this domain.";

        /// <summary>
        /// Exact ordinal match, so changed wording, casing or whitespace no longer classifies.
        /// </summary>
        public static bool IsUnsupportedTld(string? lastCheckError)
            => string.Equals(lastCheckError, UnsupportedTldMessage, StringComparison.Ordinal);

        public static bool IsRegistrationNotFound(string? lastCheckError)
            => string.Equals(lastCheckError, NotFoundMessage, StringComparison.Ordinal);

        /// <summary>
        /// True for the unsupported-TLD message, or when a check has run, no next check is
        /// scheduled and no error was recorded. A past check with null next check and blank error
        /// therefore counts as unsupported.
        /// </summary>
        public static bool IsUnsupportedRegistrationState(
            DateTime? lastCheckedAtUtc,
            DateTime? nextCheckAtUtc,
            string? lastCheckError)
            => IsUnsupportedTld(lastCheckError)
               || (lastCheckedAtUtc.HasValue
                   && !nextCheckAtUtc.HasValue
                   && string.IsNullOrWhiteSpace(lastCheckError));

        /// <summary>Unsupported TLD and authoritative not-found are informational outcomes, not transient failures.</summary>
        public static bool IsInformationalUnsupportedOutcome(
            DateTime? lastCheckedAtUtc,
            DateTime? nextCheckAtUtc,
            string? lastCheckError)
            => IsUnsupportedRegistrationState(lastCheckedAtUtc, nextCheckAtUtc, lastCheckError)
               || IsRegistrationNotFound(lastCheckError);
    }
}
