/*
 * Static checks for registrar provider settings. The required fields throw ArgumentException when
 * null, empty or whitespace, while the optional server address and name turn blank input into null
 * and otherwise trim it.
 */
using System;
using AlreLio.Shared.Configuration;

namespace AlreLio.Data.Persistence.Domain
{
    public static class RegistrarProviderValidation
    {
        public static RegistrarProviderType ParseProviderType(string value)
        {
            // Provider type parsing is handed to the JSON converter's parser, so this method
            // accepts whatever that converter accepts.
            return RegistrarProviderTypeJsonConverter.Parse(value);
        }

        public static string ParseEnvironmentKind(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("environmentKind is required.");
            }

            // Trimming and invariant lowercasing map input like " LIVE " to "live". Only test and
            // live pass, and the canonical lowercase form is returned.
            var normalized = value.Trim().ToLowerInvariant();
            return normalized switch
            {
                "test" => "test",
                "live" => "live",
                _ => throw new ArgumentException("environmentKind must be one of: test, live.")
            };
        }

        public static void ValidateResellerUsername(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("resellerUsername is required.");
            }
        }

        public static void ValidateApiKeyOnCreate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("apiKey is required.");
            }
        }

        public static string? NormalizeServerAddress(string? value)
        {
            // Blank input becomes null rather than empty, so "  " gives null and " host " gives
            // "host".
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public static string? NormalizeName(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
