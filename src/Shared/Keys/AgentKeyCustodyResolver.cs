/*
 * Decides which key custody kind applies to an agent key and supplies the TPM PKCS#11 settings
 * that go with it. A certificate rule's own custody value is used before the global client
 * setting, and a blank global setting falls back to TPM. ParseKeyCustody turns custody text into a
 * kind, and ToConfigValue turns a kind back into text. Label values are trimmed, and a blank label
 * is replaced by a fallback.
 */
using System;
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Keys
{
    /// <summary>
    /// Central key custody selection: global client settings plus optional per-rule overrides.
    /// </summary>
    public static class AgentKeyCustodyResolver
    {
        public const string DefaultTpmPkcs11Module = "/usr/lib/x86_64-linux-gnu/pkcs11/libtpm2_pkcs11.so";
        public const string DefaultTpmTokenLabel = "alrelio-agent";

        /// <summary>Default when no KeyCustody is configured (existing agent behavior).</summary>
        public const AgentKeyCustodyKind DefaultKind = AgentKeyCustodyKind.Tpm;

        public static AgentKeyCustodyKind ResolveGlobal(ClientConfig config)
        {
            // A blank or whitespace KeyCustody yields TPM, but an unrecognised value throws
            // FormatException from the parser instead of falling back.
            return ParseKeyCustody(config.KeyCustody) ?? AgentKeyCustodyKind.Tpm;
        }

        /// <summary>
        /// Only a rule with a non-blank KeyCustody overrides the global setting, so a rule value of
        /// "tpm_wrapped_disk" wins even when the client config says "software_sealed". A bad rule
        /// value throws rather than reverting to the global one.
        /// </summary>
        public static AgentKeyCustodyKind ResolveForCertificate(ClientConfig config, ClientCertificateRule? rule)
        {
            if (rule is not null && !string.IsNullOrWhiteSpace(rule.KeyCustody))
            {
                var ruleKind = ParseKeyCustody(rule.KeyCustody);
                if (ruleKind.HasValue)
                {
                    return ruleKind.Value;
                }
            }

            return ResolveGlobal(config);
        }

        public static string ResolveTpmModulePath(ClientConfig config)
        {
            return TpmPkcs11ModuleLocator.ResolveModulePath(config);
        }

        public static string ResolveTpmTokenLabel(ClientConfig config)
        {
            // For example, "  my-token " becomes "my-token", while null or spaces give
            // DefaultTpmTokenLabel.
            return string.IsNullOrWhiteSpace(config.TpmTokenLabel)
                ? DefaultTpmTokenLabel
                : config.TpmTokenLabel.Trim();
        }

        public static string ResolveTpmObjectLabel(ClientConfig config, ClientCertificateRule? rule, string fallbackLabel)
        {
            // The config argument is not read here. A non-blank rule label is trimmed, and
            // otherwise the caller's fallback label is returned unchanged.
            return rule is not null && !string.IsNullOrWhiteSpace(rule.TpmObjectLabel)
                ? rule.TpmObjectLabel.Trim()
                : fallbackLabel;
        }

        public static bool UsesTpmObjectCustody(ClientConfig config, ClientCertificateRule? rule = null)
        {
            return ResolveForCertificate(config, rule) == AgentKeyCustodyKind.Tpm;
        }

        public static bool IsPrivateKeyDownloadToken(string? token)
        {
            // A null token yields false; matching ignores surrounding
            // whitespace and case, so " PrivKey " counts.
            if (token is null)
            {
                return false;
            }

            var normalized = token.Trim().ToLowerInvariant();
            return normalized is "privkey" or "key" or "concat" or "pem-bundle";
        }

        public static AgentKeyCustodyKind? ParseKeyCustody(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Matching is case-insensitive after trimming, so " TPM " parses as Tpm.
            return value.Trim().ToLowerInvariant() switch
            {
                "software_sealed" => AgentKeyCustodyKind.SoftwareSealed,
                "tpm_wrapped_disk" => AgentKeyCustodyKind.TpmWrappedDisk,
                "tpm" => AgentKeyCustodyKind.Tpm,
                _ => throw new FormatException($"Invalid KeyCustody '{value}'. Use tpm, tpm_wrapped_disk, or software_sealed.")
            };
        }

        public static string ToConfigValue(AgentKeyCustodyKind kind)
        {
            // Every kind not matched explicitly, SoftwareSealed included, becomes
            // "software_sealed". The three strings produced are the ones ParseKeyCustody accepts.
            return kind switch
            {
                AgentKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
                AgentKeyCustodyKind.Tpm => "tpm",
                _ => "software_sealed"
            };
        }
    }
}
