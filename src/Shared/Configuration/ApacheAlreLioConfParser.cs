/*
 * Turns alrelio.conf text into an AppConfig by reading it line by line and tracking which section
 * the parser is in. Each trimmed line is either skipped (blank or '#'), an opening tag that sets
 * the current section, a closing tag that clears it, or a "key value" directive. Directives are
 * routed by the lowercased section name to setters on the matching AppConfig part. Unknown
 * sections and most unknown keys are ignored, but <Database> rejects unknown keys. The <domain>,
 * <certificate> and <Certbot> blocks are rejected outright. Number and bool parse errors are not
 * caught, so one bad value fails the whole parse.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Shared reader for Apache-style <c>alrelio.conf</c> host settings loaded from PostgreSQL
/// <c>config_bundles</c>. The directory holding alrelio.conf is the base for relative paths:
/// <c>data/</c> for operational files and <c>logs/</c> for application logs.
/// </summary>
public static class ApacheAlreLioConfParser
{
    /// <summary>
    /// Reads the whole file before parsing. Relative paths inside it are stored as written and are
    /// not resolved here.
    /// </summary>
    public static AppConfig ParseFile(string configPath) =>
        ParseLines(File.ReadAllLines(configPath));

    /// <summary>
    /// Starts from a default AppConfig, so any directive that is absent keeps its default. If a
    /// directive appears twice, the later line overwrites the earlier one.
    /// </summary>
    public static AppConfig ParseLines(string[] lines)
    {
        var config = new AppConfig();
        // Null means the parser is outside any section. Directives read in this state match no
        // case in the switch below and have no effect.
        string? currentSection = null;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Only whole-line comments are skipped. A '#' later in a line stays part of the value,
            // so "Port 8080 # web" passes "8080 # web" to int.Parse, which throws.
            if (string.IsNullOrEmpty(line) || line.StartsWith('#'))
            {
                continue;
            }

            // The tag must be the entire trimmed line. Group 1 is the section name. Group 2
            // captures an optional argument such as "<X arg>", but the code never reads it.
            var openTag = Regex.Match(line, @"^<(\w+)(?:\s+([^>]+))?>$");
            if (openTag.Success)
            {
                var sectionName = openTag.Groups[1].Value.ToLowerInvariant();
                // These names are checked before the section is entered, so any such block stops
                // parsing with a FormatException.
                if (sectionName is "domain" or "certificate")
                {
                    throw new FormatException(
                        "<domain> and <certificate> blocks are not supported in alrelio.conf. Define DNS domains, certificates, API keys, and DNS context in PostgreSQL (see migrations and docs).");
                }

                // sectionName is already lowercase, so this ordinal ignore-case check matches
                // "certbot" in any casing of the original tag.
                if (string.Equals(sectionName, "certbot", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException(
                        "The <Certbot> section is no longer supported. Certificate issuance uses in-process ACME. Remove <Certbot> from alrelio.conf; use a CA profile with Let's Encrypt (staging or production).");
                }

                // Sections do not nest. A new opening tag replaces the current section even if the
                // previous one was never closed.
                currentSection = sectionName;
                continue;
            }

            var closeTag = Regex.Match(line, @"^</(\w+)>$");
            if (closeTag.Success)
            {
                // Only domain and certificate closing tags are rejected. Any other closing name is
                // accepted without being compared to the open section.
                var closingName = closeTag.Groups[1].Value.ToLowerInvariant();
                if (closingName is "domain" or "certificate")
                {
                    throw new FormatException($"Invalid closing </{closingName}>: domain/certificate blocks are not supported in alrelio.conf.");
                }

                // Every arm, including the default, gives null. So any closing tag leaves the
                // parser outside all sections; for example, "</Tasks>" ends an open <Agents>
                // section.
                currentSection = closingName switch
                {
                    "webserver" => null,
                    "certificates" => null,
                    "licensing" => null,
                    "tasks" => null,
                    "agents" => null,
                    "atlas" => null,
                    "database" => null,
                    _ => null
                };
                continue;
            }

            // The key is word characters and everything after the first whitespace is the value. A
            // line holding only a key, with no value, does not match and is skipped silently.
            var directive = Regex.Match(line, @"^(\w+)\s+(.+)$");
            if (!directive.Success)
            {
                continue;
            }

            // Keys are lowercased, so "AgentTlsPort" and "agenttlsport" are the same directive.
            var key = directive.Groups[1].Value.ToLowerInvariant();
            // Trim('"') removes every leading and trailing double quote independently, so "\"abc"
            // becomes "abc". Inner spaces are kept, and no trailing whitespace remains because the
            // line was already trimmed.
            var value = directive.Groups[2].Value.Trim('"');

            switch (currentSection)
            {
                case "certificates":
                    // Keys not listed in this section are ignored.
                    if (key == "storagepath")
                    {
                        config.Certificates.StoragePath = value;
                    }
                    else if (key == "acmeconfigdirectory")
                    {
                        config.Certificates.AcmeConfigDirectory = value;
                    }
                    else if (key == "logsdir")
                    {
                        config.Certificates.LogsDir = value;
                    }
                    break;
                case "webserver":
                    if (key == "port")
                    {
                        // int.Parse with the invariant culture throws FormatException for text
                        // such as "8080x" and OverflowException above int.MaxValue. Neither is
                        // caught.
                        config.WebServer.Port = int.Parse(value, CultureInfo.InvariantCulture);
                    }
                    else if (key == "publicserverurl")
                    {
                        config.WebServer.PublicServerUrl = value;
                    }
                    else if (key == "agenttlsport")
                    {
                        config.WebServer.AgentTlsPort = int.Parse(value, CultureInfo.InvariantCulture);
                    }
                    else if (key == "agentpublicserverurl")
                    {
                        // Stored untrimmed of inner content. AgentPublicServerUrlResolver trims
                        // it, and a host configuration value takes precedence over it.
                        config.WebServer.AgentPublicServerUrl = value;
                    }
                    else if (key == "agenttlscertificatepath")
                    {
                        config.WebServer.AgentTlsCertificatePath = value;
                    }
                    else if (key == "agenttlsprivatekeypath")
                    {
                        config.WebServer.AgentTlsPrivateKeyPath = value;
                    }
                    break;
                case "database":
                    // Unlike the other sections, this helper throws on keys it does not recognise.
                    ApplyDatabase(config.Database, key, value);
                    break;
                case "licensing":
                    ApplyLicensing(config.Licensing, key, value);
                    break;
                case "tasks":
                    ApplyTasks(config.Tasks, key, value);
                    break;
                case "agents":
                    ApplyAgents(config.Agents, key, value);
                    break;
                case "atlas":
                    ApplyAtlas(config.Atlas, key, value);
                    break;
            }
        }

        return config;
    }

    /// <summary>
    /// Only one key is recognised here; any other key under &lt;Tasks&gt; is ignored.
    /// </summary>
    private static void ApplyTasks(TasksConfig tasks, string key, string value)
    {
        if (key == "eventretentiondays")
        {
            tasks.EventRetentionDays = int.Parse(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Values are not range-checked at this point. For example,
    /// "AgentIdentityCertificateValidityDays 45" parses fine here and only fails later in
    /// AgentsConfig.RequireForHost.
    /// </summary>
    private static void ApplyAgents(AgentsConfig agents, string key, string value)
    {
        if (key == "runningthresholdminutes")
        {
            agents.RunningThresholdMinutes = int.Parse(value, CultureInfo.InvariantCulture);
        }
        else if (key == "agentidentitycertificatevaliditydays")
        {
            agents.AgentIdentityCertificateValidityDays = int.Parse(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Each key is parsed according to the type of its property. Keys not listed leave AtlasConfig
    /// unchanged. double.Parse uses the invariant culture, so the decimal separator is '.' whatever
    /// the host culture.
    /// </summary>
    private static void ApplyAtlas(AtlasConfig atlas, string key, string value)
    {
        switch (key)
        {
            case "clickhouseconnection":
                atlas.ClickHouseConnection = value;
                break;
            case "triangulationaggregationwindowhours":
                atlas.TriangulationAggregationWindowHours = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "triangulationoutliermadfactor":
                atlas.TriangulationOutlierMadFactor = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "triangulationminsamplesperlandmark":
                atlas.TriangulationMinSamplesPerLandmark = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "triangulationbootstrapminsamplesperlandmark":
                atlas.TriangulationBootstrapMinSamplesPerLandmark = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeapikey":
                atlas.RipeApiKey = value;
                break;
            case "ripeapibaseurl":
                atlas.RipeApiBaseUrl = value;
                break;
            case "ripemeasurementsenabled":
                // bool.Parse accepts only "true" or "false" in any casing. Values such as "yes" or
                // "1" throw FormatException.
                atlas.RipeMeasurementsEnabled = bool.Parse(value);
                break;
            case "ripeprobecount":
                atlas.RipeProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeworldprobecount":
                atlas.RipeWorldProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "riperefinementprobecount":
                atlas.RipeRefinementProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "riperefinement2probecount":
                atlas.RipeRefinement2ProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "riperefinement3probecount":
                atlas.RipeRefinement3ProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripegeorefinementtopprobecount":
                atlas.RipeGeoRefinementTopProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripegeorefinementbboxpaddingkm":
                atlas.RipeGeoRefinementBboxPaddingKm = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripegeorefinementbboxexpandstepkm":
                atlas.RipeGeoRefinementBboxExpandStepKm = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeprobecatalogcachettlminutes":
                atlas.RipeProbeCatalogCacheTtlMinutes = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripediscoverycountryspreadenabled":
                atlas.RipeDiscoveryCountrySpreadEnabled = bool.Parse(value);
                break;
            case "ripehopgeorttphysicsenabled":
                atlas.RipeHopGeoRttPhysicsEnabled = bool.Parse(value);
                break;
            case "ripehopgeorttphysicsslackfactor":
                // A value such as "1.5" parses to 1.5 under the invariant culture.
                atlas.RipeHopGeoRttPhysicsSlackFactor = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeleadingcountrycount":
                atlas.RipeLeadingCountryCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripepollintervalseconds":
                atlas.RipePollIntervalSeconds = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripemaxconcurrentmeasurements":
                atlas.RipeMaxConcurrentMeasurements = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "hopgeomaxconcurrenttriangulationtasks":
                atlas.HopGeoMaxConcurrentTriangulationTasks = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripehopgeominsuccessfulprobes":
                atlas.RipeHopGeoMinSuccessfulProbes = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripehopgeomaxcontextjumpkm":
                atlas.RipeHopGeoMaxContextJumpKm = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripepairedprobecount":
                atlas.RipePairedProbeCount = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripepairedrttcorrelationmin":
                atlas.RipePairedRttCorrelationMin = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeprobelandmarktriangulationenabled":
                atlas.RipeProbeLandmarkTriangulationEnabled = bool.Parse(value);
                break;
            case "ripeprobelandmarksmaxpercountryinplan":
                atlas.RipeProbeLandmarksMaxPerCountryInPlan = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeprobelandmarksynccountries":
                // Stored as the raw string; nothing here splits or validates it.
                atlas.RipeProbeLandmarkSyncCountries = value;
                break;
            case "ripeprobelandmarksyncmaxperrun":
                atlas.RipeProbeLandmarkSyncMaxPerRun = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeprobelandmarksyncintervalhours":
                atlas.RipeProbeLandmarkSyncIntervalHours = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "ripeprobeincrementalrefinementenabled":
                atlas.RipeProbeIncrementalRefinementEnabled = bool.Parse(value);
                break;
            case "ripeprobeincrementalrefinementmaxmeasurementspersync":
                atlas.RipeProbeIncrementalRefinementMaxMeasurementsPerSync = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "startupcompletehoprttdiskauditenabled":
                atlas.StartupCompleteHopRttDiskAuditEnabled = bool.Parse(value);
                break;
            case "startupcompletehoprttdiskauditbatchsize":
                atlas.StartupCompleteHopRttDiskAuditBatchSize = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "geoselfhealenabled":
                atlas.GeoSelfHealEnabled = bool.Parse(value);
                break;
            case "geoselfhealauditintervalhours":
                atlas.GeoSelfHealAuditIntervalHours = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "geoselfhealmaxtargetsperrun":
                atlas.GeoSelfHealMaxTargetsPerRun = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "geoselfhealminshiftkm":
                atlas.GeoSelfHealMinShiftKm = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "geoselfhealmaxshiftkm":
                atlas.GeoSelfHealMaxShiftKm = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "geoselfhealresidualviolationrate":
                atlas.GeoSelfHealResidualViolationRate = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "geoselfhealmincontributorbatches":
                atlas.GeoSelfHealMinContributorBatches = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "hopgeorefinementsanityenabled":
                atlas.HopGeoRefinementSanityEnabled = bool.Parse(value);
                break;
            case "hopgeorefinementsanityintervalminutes":
                atlas.HopGeoRefinementSanityIntervalMinutes = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "hopgeorefinementsanitystaleafterminutes":
                atlas.HopGeoRefinementSanityStaleAfterMinutes = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "hopgeorefinementsanitybatchsize":
                atlas.HopGeoRefinementSanityBatchSize = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "hopgeorefinementsanitystaletaskreleaseenabled":
                atlas.HopGeoRefinementSanityStaleTaskReleaseEnabled = bool.Parse(value);
                break;
        }
    }

    /// <summary>
    /// Unknown keys under &lt;Licensing&gt; are ignored.
    /// </summary>
    private static void ApplyLicensing(LicensingConfig licensing, string key, string value)
    {
        if (key == "authbaseurl")
        {
            licensing.AuthBaseUrl = value;
        }
        else if (key == "productinstanceid" && Guid.TryParse(value, out var id))
        {
            // TryParse means an invalid GUID is skipped without error, so ProductInstanceId keeps
            // its previous value (null by default). Bad numeric values elsewhere throw instead.
            licensing.ProductInstanceId = id;
        }
    }

    /// <summary>
    /// Maps &lt;Database&gt; keys onto DatabaseConfig. The key "database" fills DatabaseName.
    /// </summary>
    private static void ApplyDatabase(DatabaseConfig cfg, string key, string value)
    {
        switch (key)
        {
            case "host":
                cfg.Host = value;
                break;
            case "port":
                // Stored as a nullable int. A missing Port directive leaves it null rather than
                // zero.
                cfg.Port = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "database":
                cfg.DatabaseName = value;
                break;
            case "username":
                cfg.Username = value;
                break;
            // Password and PasswordFile are both stored as given. Choosing between them is left to
            // the code that reads DatabaseConfig.
            case "password":
                cfg.Password = value;
                break;
            case "passwordfile":
                cfg.PasswordFile = value;
                break;
            default:
                // The message shows the lowercased key, so "HostName" is reported as 'hostname'.
                throw new FormatException($"Unknown '<Database>' directive: '{key}'.");
        }
    }
}
