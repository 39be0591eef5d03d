using System.Text.Json;
using Aurora.Licensing.ClientSDK;

namespace AlreLio.Api.Endpoints.Management;

internal static class LicensingBindingRequestMapper
{
    /// <summary>
    /// Reads the pasted bind envelope. An envelope that cannot be read fails as a signed-response
    /// verification, which the endpoint answers with 422.
    /// </summary>
    internal static BindLicenseResponse ToBindResponse(CompleteHubBindingRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.BindEnvelopeJson))
        {
            throw new LicensingClientException("bindEnvelopeJson is required.", StatusCodes.Status400BadRequest);
        }

        try
        {
            return JsonSerializer.Deserialize(body.BindEnvelopeJson, LicensingClientJsonContext.Default.BindLicenseResponse)
                   ?? throw new JsonException("Empty bind envelope.");
        }
        catch (JsonException)
        {
            throw new LicensingClientException("Signed response could not be read from the bind envelope.", StatusCodes.Status422UnprocessableEntity);
        }
    }
}
