/*
 * Rebuilds launch-parameter JSON by parsing the stored text with CloudHostLaunchParameters.Parse
 * and serialising regionId, linodeType, agentVersion and licensingServerUrl through
 * AppJsonContext, so the output has only these four keys.
 */
using System.Text.Json.Serialization;
using AlreLio.Configuration.Json;

namespace AlreLio.Shared.Persistence.Cloud;

internal static class CloudHostProvisionPayloadMapper {
   public static string BuildLaunchParametersJson(string currentLaunchParametersJson) {
      var launch = CloudHostLaunchParameters.Parse(currentLaunchParametersJson);
      return JsonParseHelper.Serialize(new {
         regionId = launch.RegionId,
         linodeType = launch.LinodeType,
         agentVersion = launch.AgentVersion,
         licensingServerUrl = launch.LicensingServerUrl
      }, AppJsonContext.Default);
   }
}
