/*
 * Checks an issuance's requirements against a CA profile's capabilities, one flag at a time in the
 * order wildcard, ECC, extended validation, custom approver flow. Supports gives a yes or no
 * answer, and DescribeUnsupported gives the message for the first unmet requirement in that order,
 * or null.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificateAuthorityCapabilitySupport
{
    public static bool Supports(
        IssuanceRequirements requirements,
        CaProviderCapabilities capabilities)
    {
        if (requirements.RequiresWildcard && !capabilities.SupportsWildcard)
            return false;

        if (requirements.RequiresEcc && !capabilities.SupportsEcc)
            return false;

        if (requirements.RequiresEv && !capabilities.SupportsEv)
            return false;

        if (requirements.RequiresCustomApproverFlow && !capabilities.SupportsCustomApproverFlow)
            return false;

        return true;
    }

    /// <summary>
    /// The checks match Supports exactly, so null here coincides with Supports returning true, and
    /// a new flag must be added to both. Example: requiring wildcard and ECC when neither is
    /// supported yields only the wildcard message.
    /// </summary>
    public static string? DescribeUnsupported(
        IssuanceRequirements requirements,
        CaProviderCapabilities capabilities)
    {
        if (requirements.RequiresWildcard && !capabilities.SupportsWildcard)
            return "The selected CA profile does not support wildcard certificates.";

        if (requirements.RequiresEcc && !capabilities.SupportsEcc)
            return "The selected CA profile does not support ECC keys.";

        if (requirements.RequiresEv && !capabilities.SupportsEv)
            return "The selected CA profile does not support extended validation certificates.";

        if (requirements.RequiresCustomApproverFlow && !capabilities.SupportsCustomApproverFlow)
            return "The selected CA profile does not support custom approver workflows.";

        return null;
    }
}
