/*
 * Turns config lines into a ClientConfig. Global directives set fields on the config. Directives
 * between <Certificate "name"> and </Certificate> set fields on a ClientCertificateRule, which is
 * added to CertificateRules only when its end tag is reached. Each line is comment-stripped,
 * trimmed and split into a keyword and a value. Keywords are case-insensitive, unknown keywords
 * throw FormatException with file:line, and a repeated keyword overwrites the earlier value. Parse
 * works on an in-memory string labelled "config" and cannot follow includes; ClientConfigLoader
 * feeds ParseLines lines from several files with includes already inlined.
 */
using System.Text.RegularExpressions;
using AlreLio.Shared.Keys;

namespace AlreLio.Shared.Configuration;

public static class ClientConfigParser
{
    private static readonly Regex CertificateStartRegex = new(
        @"^\s*<Certificate\s+""(?<dns>[^""]+)""\s*>\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CertificateEndRegex = new(
        @"^\s*</Certificate\s*>\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// One raw source line with its file and 1-based line number, kept so errors still point at the
    /// right file after includes are merged.
    /// </summary>
    public sealed record ConfigLine(string FilePath, int LineNumber, string Text);

    public static ClientConfig Parse(string content)
    {
        var lines = SplitLines("config", content);
        return ParseLines(lines);
    }

    public static ClientConfig ParseLines(IReadOnlyList<ConfigLine> lines)
    {
        var config = new ClientConfig();
        // Non-null while inside a <Certificate> block; this is the only parse state carried from
        // line to line.
        ClientCertificateRule? currentRule = null;

        foreach (var loc in lines)
        {
            var stripped = StripComment(loc.Text).Trim();
            if (string.IsNullOrEmpty(stripped))
            {
                continue;
            }

            var startMatch = CertificateStartRegex.Match(stripped);
            if (startMatch.Success)
            {
                // Only one block may be open at a time, so a second start tag before the end tag
                // throws.
                if (currentRule is not null)
                {
                    throw new FormatException($"{FormatLoc(loc)}: nested <Certificate> blocks are not supported.");
                }

                var primary = startMatch.Groups["dns"].Value.Trim();
                if (string.IsNullOrWhiteSpace(primary))
                {
                    throw new FormatException($"{FormatLoc(loc)}: Certificate primary DNS name is required.");
                }

                currentRule = new ClientCertificateRule
                {
                    PrimaryDNSName = primary
                };
                continue;
            }

            if (CertificateEndRegex.IsMatch(stripped))
            {
                if (currentRule is null)
                {
                    throw new FormatException($"{FormatLoc(loc)}: unexpected </Certificate> without a matching start tag.");
                }

                // Rules are appended in file order as their end tags are reached.
                config.CertificateRules.Add(currentRule);
                currentRule = null;
                continue;
            }

            // Lines inside a block go to the rule; all other lines go to the config.
            var (key, value) = ParseDirective(stripped);
            if (key is null)
            {
                continue;
            }

            if (currentRule is null)
            {
                ApplyGlobalDirective(config, key, value, loc);
            }
            else
            {
                ApplyCertificateDirective(currentRule, key, value, loc);
            }
        }

        // This error carries no file:line because the opening line is no longer known at this
        // point.
        if (currentRule is not null)
        {
            throw new FormatException("Unterminated <Certificate> block (missing </Certificate>).");
        }

        return config;
    }

    private static void ApplyGlobalDirective(ClientConfig config, string key, string value, ConfigLine loc)
    {
        switch (key.ToLowerInvariant())
        {
            case "serverurl":
                config.ServerUrl = value;
                break;
            case "identitypath":
                config.IdentityPath = value;
                break;
            case "certificatestoragepath":
                config.CertificateStoragePath = value;
                break;
            case "identityinstallsecretpath":
                config.IdentityInstallSecretPath = value;
                break;
            case "identityrenewbeforedays":
                // Only positive integers pass; values such as 0, -3 or 7.5 throw.
                if (!int.TryParse(value, out var identityRenewBeforeDays) || identityRenewBeforeDays <= 0)
                {
                    throw new FormatException($"{FormatLoc(loc)}: IdentityRenewBeforeDays must be a positive integer.");
                }

                config.IdentityRenewBeforeDays = identityRenewBeforeDays;
                break;
            case "identitykeyrotationdays":
                if (!int.TryParse(value, out var identityKeyRotationDays) || identityKeyRotationDays <= 0)
                {
                    throw new FormatException($"{FormatLoc(loc)}: IdentityKeyRotationDays must be a positive integer.");
                }

                config.IdentityKeyRotationDays = identityKeyRotationDays;
                break;
            case "posthookscript":
                config.PostHookScript = value;
                break;
            case "enrollmenttoken":
                config.EnrollmentToken = value;
                break;
            case "defaultdownloadtypes":
                config.DefaultDownloadTypes = SplitDownloadTypes(value, loc, forTpm: false);
                break;
            case "keycustody":
                // The value is parsed and re-emitted by AgentKeyCustodyResolver, so the stored
                // KeyCustody is that resolver's canonical form, not the raw text.
                config.KeyCustody = AgentKeyCustodyResolver.ToConfigValue(
                    AgentKeyCustodyResolver.ParseKeyCustody(value).Value);
                break;
            // These keys fail with a pointer to their replacements instead of the generic
            // unknown-directive error.
            case "clientcertpath":
            case "clientkeypath":
            case "trustcapath":
            case "storagepath":
                throw new FormatException(
                    $"{FormatLoc(loc)}: '{key}' is no longer supported. Use IdentityPath, CertificateStoragePath, and KeyCustody tpm|tpm_wrapped_disk|software_sealed.");
            case "tpmpkcs11module":
                config.TpmPkcs11Module = value;
                break;
            case "tpmpkcs11store":
                config.TpmPkcs11Store = value;
                break;
            case "tpmtokenlabel":
                config.TpmTokenLabel = value;
                break;
            case "tpmcapacitywarnfreepercent":
                // The range is inclusive: 1 and 99 pass, while 0 and 100 throw.
                if (!int.TryParse(value, out var tpmCapacityWarnFreePercent)
                    || tpmCapacityWarnFreePercent is < 1 or > 99)
                {
                    throw new FormatException($"{FormatLoc(loc)}: TpmCapacityWarnFreePercent must be an integer from 1 to 99.");
                }

                config.TpmCapacityWarnFreePercent = tpmCapacityWarnFreePercent;
                break;
            case "atlasmeshenabled":
                config.AtlasMeshEnabled = ParseBool(value, loc);
                break;
            case "reachabilitymeshenabled":
                // The legacy key is still honoured after the warning. If both keys appear, the
                // later line wins.
                LogDeprecatedDirective(loc, "ReachabilityMeshEnabled", "AtlasMeshEnabled");
                config.AtlasMeshEnabled = ParseBool(value, loc);
                break;
            case "publicegressprobeurl":
                config.PublicEgressProbeUrl = value;
                break;
            // Reachable only through Parse(string), because ClientConfigLoader removes include
            // lines before calling ParseLines.
            case "include":
                throw new FormatException($"{FormatLoc(loc)}: Include is only supported when loading from a file. Use ClientConfigLoader.Load(path).");
            default:
                throw new FormatException($"{FormatLoc(loc)}: unknown directive '{key}'.");
        }
    }

    private static void ApplyCertificateDirective(ClientCertificateRule rule, string key, string value, ConfigLine loc)
    {
        switch (key.ToLowerInvariant())
        {
            case "requested":
                rule.Requested = ParseBool(value, loc);
                break;
            // Inside a block, StoragePath is a per-rule setting, unlike the global key of the same
            // name, which is rejected.
            case "storagepath":
                rule.StoragePath = value;
                break;
            case "downloadtypes":
                rule.DownloadTypes = SplitDownloadTypes(value, loc, forTpm: false);
                break;
            case "keycustody":
                rule.KeyCustody = AgentKeyCustodyResolver.ToConfigValue(
                    AgentKeyCustodyResolver.ParseKeyCustody(value).Value);
                break;
            case "tpmobjectlabel":
                rule.TpmObjectLabel = value;
                break;
            case "filename":
            {
                // Example: "FileName pem my  cert.pem" gives parts [pem, my, cert.pem], type "pem"
                // and name "my cert.pem", so runs of spaces inside the name collapse to one. A
                // later FileName with the same type replaces the earlier one.
                var filenameParts = value.Split([' '], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (filenameParts.Length < 2)
                {
                    throw new FormatException($"{FormatLoc(loc)}: FileName requires two values: <type> <fileName>.");
                }

                var outputType = filenameParts[0];
                var outputFileName = string.Join(' ', filenameParts.Skip(1));
                rule.FileNames[outputType] = outputFileName;
                break;
            }
            case "posthookscript":
                rule.PostHookScript = value;
                break;
            case "keysource":
                rule.KeySource = NormalizeKeySource(value, loc);
                break;
            case "keyalgorithm":
                // The algorithm is parsed and re-emitted in snake_case by
                // CertificateKeyAlgorithmFormatting, so every spelling it accepts is stored in one
                // form.
                rule.KeyAlgorithm = AlreLio.Shared.Persistence.Certificate.CertificateKeyAlgorithmFormatting.ToSnakeCase(
                    AlreLio.Shared.Persistence.Certificate.CertificateKeyAlgorithmFormatting.Parse(
                        value));
                break;
            case "subjectcommonname":
                rule.SubjectCommonName = value;
                break;
            case "organization":
                rule.Organization = value;
                break;
            case "organizationalunit":
                rule.OrganizationalUnit = value;
                break;
            case "locality":
                rule.Locality = value;
                break;
            case "state":
                rule.State = value;
                break;
            case "country":
                rule.Country = value;
                break;
            default:
                throw new FormatException($"{FormatLoc(loc)}: unknown certificate directive '{key}'.");
        }
    }

    private static bool ParseBool(string value, ConfigLine loc)
    {
        // Example: " YES " reads as true; any other word, including an empty value, throws.
        return value.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => throw new FormatException($"{FormatLoc(loc)}: invalid boolean value '{value}'. Use true/false.")
        };
    }

    /// <summary>
    /// Example: "pem, , der" becomes [pem, der], with blank entries dropped.
    /// </summary>
    private static List<string> SplitCsv(string value)
    {
        return value
            .Split([','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(static item => !string.IsNullOrWhiteSpace(item))
            .ToList();
    }

    internal static List<string> SplitDownloadTypes(
        string value,
        ConfigLine loc,
        bool forTpm)
    {
        // The location and TPM flag are discarded, so every caller gets the same plain comma
        // split.
        _ = loc;
        _ = forTpm;
        return SplitCsv(value);
    }

    /// <summary>
    /// Maps every accepted spelling to client_supplied, server_generated or either. For example,
    /// "Client-Key" lowercases to "client-key" and becomes client_supplied, and an empty value
    /// becomes either.
    /// </summary>
    private static string NormalizeKeySource(string value, ConfigLine loc)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "either";
        }

        // "any" gets its own message instead of the generic invalid-value one.
        if (normalized is "any")
        {
            throw new FormatException($"{FormatLoc(loc)}: KeySource does not support 'any'. Use client_supplied, server_generated, or either.");
        }

        return normalized switch
        {
            "either" => "either",
            "client" or "client_supplied" or "clientsupplied" or "client_key" or "client-key" or "client key" or "clientkey" =>
                "client_supplied",
            "server" or "servergenerated" or "server_key" or "server-key" or "server key" or "serverkey" or
            "server_generated" => "server_generated",
            _ => throw new FormatException($"{FormatLoc(loc)}: invalid KeySource '{value}'. Use client_supplied, server_generated, or either."),
        };
    }

    public static List<ConfigLine> SplitLines(string filePath, string content)
    {
        // Splits on '\n' only, so a '\r' from CRLF text stays in Text until Trim in ParseLines
        // removes it. A trailing newline yields one last empty line, which is then skipped.
        var chunks = content.Split('\n');
        var result = new List<ConfigLine>(chunks.Length);
        for (var i = 0; i < chunks.Length; i++)
        {
            result.Add(new ConfigLine(filePath, i + 1, chunks[i]));
        }

        return result;
    }

    private static string FormatLoc(ConfigLine loc)
    {
        return $"{loc.FilePath}:{loc.LineNumber}";
    }

    /// <summary>
    /// Writes only to standard error; parsing continues and the directive is still applied.
    /// </summary>
    private static void LogDeprecatedDirective(ConfigLine loc, string legacyKey, string replacementKey)
    {
        Console.Error.WriteLine(
            $"[agent] {FormatLoc(loc)}: {legacyKey} is deprecated; use {replacementKey}.");
    }

    private static string StripComment(string line)
    {
        var inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                inQuote = !inQuote;
            }

            if (line[i] == '#' && !inQuote)
            {
                return line[..i];
            }
        }

        return line;
    }

    private static (string? Key, string Value) ParseDirective(string line)
    {
        var separator = 0;
        while (separator < line.Length && !char.IsWhiteSpace(line[separator]))
        {
            separator++;
        }

        if (separator >= line.Length)
        {
            return (line, string.Empty);
        }

        var key = line[..separator];
        var value = line[separator..].Trim();
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            value = value[1..^1];
        }

        return (key, value);
    }
}
