/*
 * Resolves a CA provider's capability flags from optional stored JSON, layered over defaults
 * chosen by provider kind. Parse deserializes the text into a patch whose nullable flags mark
 * which values were supplied, and Merge copies the supplied flags over the ForKind defaults.
 * Empty, "{}", JSON null or unreadable input all produce the plain kind defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Capability flags for a CA provider (merged with kind defaults).
/// </summary>
public sealed class CaProviderCapabilities
{
    public bool SupportsAcme { get; set; }

    public bool SupportsWildcard { get; set; }

    public bool SupportsEcc { get; set; }

    public bool SupportsAutoRenew { get; set; }

    public bool SupportsEv { get; set; }

    public bool SupportsCustomApproverFlow { get; set; }

    /// <summary>
    /// Only AcmeNative has non-default flags; every other kind starts with all capabilities false.
    /// </summary>
    public static CaProviderCapabilities ForKind(CaProviderKind kind) =>
        kind switch
        {
            CaProviderKind.AcmeNative => new CaProviderCapabilities
            {
                SupportsAcme = true,
                SupportsWildcard = true,
                SupportsEcc = true,
                SupportsAutoRenew = true,
                SupportsEv = false,
                SupportsCustomApproverFlow = false
            },
            _ => new CaProviderCapabilities()
        };

    /// <summary>Merges a partial JSON object over defaults for <paramref name="kind"/>.</summary>
    public static CaProviderCapabilities Merge(CaProviderCapabilitiesPatch? patch, CaProviderKind kind)
    {
        var d = ForKind(kind);
        // A null patch, which Deserialize returns for the literal JSON null, leaves the defaults
        // unchanged.
        if (patch is null)
            return d;

        // Each flag is taken from the patch when present, else from the kind default. For
        // AcmeNative with {"SupportsEv":true}, EV becomes true, the four ACME defaults stay true
        // and the approver flow stays false.
        return new CaProviderCapabilities
        {
            SupportsAcme = patch.SupportsAcme ?? d.SupportsAcme,
            SupportsWildcard = patch.SupportsWildcard ?? d.SupportsWildcard,
            SupportsEcc = patch.SupportsEcc ?? d.SupportsEcc,
            SupportsAutoRenew = patch.SupportsAutoRenew ?? d.SupportsAutoRenew,
            SupportsEv = patch.SupportsEv ?? d.SupportsEv,
            SupportsCustomApproverFlow = patch.SupportsCustomApproverFlow ?? d.SupportsCustomApproverFlow
        };
    }

    public static CaProviderCapabilities Parse(string? capabilitiesJson, CaProviderKind kind)
    {
        // Only the exact text "{}" takes this shortcut. "{ }" deserializes to an all-null patch
        // and gives the same result.
        if (string.IsNullOrWhiteSpace(capabilitiesJson) || capabilitiesJson == "{}")
            return ForKind(kind);

        try
        {
            var patch = JsonSerializer.Deserialize(capabilitiesJson, CaProviderCapabilitiesJsonContext.Default.CaProviderCapabilitiesPatch);
            return Merge(patch, kind);
        }
        catch
        {
            // Any failure, including malformed JSON, falls back to the kind defaults instead of
            // reaching the caller.
            return ForKind(kind);
        }
    }

    public string ToJson() =>
        JsonSerializer.Serialize(this, CaProviderCapabilitiesJsonContext.Default.CaProviderCapabilities);
}

/// <summary>Partial capability object accepted from API / JSON documents.</summary>
public sealed class CaProviderCapabilitiesPatch
{
    /// <summary>
    /// A null flag means "use the kind default", so an explicit false can still turn off a default
    /// that is true.
    /// </summary>
    public bool? SupportsAcme { get; set; }

    public bool? SupportsWildcard { get; set; }

    public bool? SupportsEcc { get; set; }

    public bool? SupportsAutoRenew { get; set; }

    public bool? SupportsEv { get; set; }

    public bool? SupportsCustomApproverFlow { get; set; }
}
