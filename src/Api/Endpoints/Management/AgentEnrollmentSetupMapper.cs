/*
 * Builds enrollment command bundles through AgentEnrollmentCommandBuilder and turns them into HTTP
 * response DTOs. Callers first build a bundle, with either a real token or a fixed default token
 * string, and then pass that bundle and its distribution id to one of the response mappers. Both
 * mappers copy each step's label and command in bundle order.
 */
using AlreLio.Agent;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Maps agent enrollment bundles to HTTP response DTOs.</summary>
internal static class AgentEnrollmentSetupMapper {
    /// <summary>
    /// Unlike ToCommandsResponse, this includes the token in the response.
    /// </summary>
    public static EnrollmentSetupResponse ToSetupResponse(string token, string agentPublicServerUrl, string distributionId, AgentEnrollmentCommandBuilder.EnrollmentCommandBundle bundle) {
        // ToList runs the projection once, so the response holds a fixed list of steps.
        var steps = bundle.Steps.Select(s => new EnrollmentCommandStepResponse(s.Label, s.Command)).ToList();
        return new EnrollmentSetupResponse(token, agentPublicServerUrl, bundle.AptDistributionHint, distributionId, steps);
    }

    public static EnrollmentCommandsResponse ToCommandsResponse(string agentPublicServerUrl, string distributionId, AgentEnrollmentCommandBuilder.EnrollmentCommandBundle bundle) {
        var steps = bundle.Steps.Select(s => new EnrollmentCommandStepResponse(s.Label, s.Command)).ToList();
        return new EnrollmentCommandsResponse(agentPublicServerUrl, bundle.AptDistributionHint, distributionId, steps);
    }

    /// <summary>
    /// Only the bundle is returned, so callers of ToSetupResponse need the distribution id from
    /// elsewhere.
    /// </summary>
    public static AgentEnrollmentCommandBuilder.EnrollmentCommandBundle BuildCommands(EnrollmentSetupRequest request, string agentPublicServerUrl, string enrollmentToken) {
        var distributionId = AgentEnrollmentCommandBuilder.ParseDistributionId(request.Distribution);
        var releaseChannel = AgentEnrollmentCommandBuilder.ParseReleaseChannel(request.ReleaseChannel);
        return AgentEnrollmentCommandBuilder.Build(distributionId, releaseChannel, agentPublicServerUrl, enrollmentToken);
    }

    /// <summary>
    /// Returns the parsed distribution id with the bundle, so the tuple feeds ToCommandsResponse
    /// directly.
    /// </summary>
    public static (string DistributionId, AgentEnrollmentCommandBuilder.EnrollmentCommandBundle Bundle) BuildCommandsWithoutToken(
            string distribution, string releaseChannel, string agentPublicServerUrl, string placeholderToken = "enr_PASTE_TOKEN_HERE") {
        var distributionId = AgentEnrollmentCommandBuilder.ParseDistributionId(distribution);
        var releaseChannelParsed = AgentEnrollmentCommandBuilder.ParseReleaseChannel(releaseChannel);
        var bundle = AgentEnrollmentCommandBuilder.Build(distributionId, releaseChannelParsed, agentPublicServerUrl, placeholderToken);
        return (distributionId, bundle);
    }
}
