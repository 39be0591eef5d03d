/*
 * In a host with no licence override, each listed management GET with a bearer header answers 403
 * Forbidden.
 */
using System.Net;
using System.Net.Http.Headers;

namespace AlreLio.Tests.Certificates;

public sealed class CertificateLicenceTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Theory]
    [InlineData("/v1/api/management/ca-profile/")]
    [InlineData("/v1/api/management/certificate-policy/")]
    [InlineData("/v1/api/management/certificate/")]
    [InlineData("/v1/api/management/certificate-requests/")]
    [InlineData("/v1/api/management/pki/dashboard")]
    public async Task Licensed_certificate_endpoints_answer_403_in_a_normal_start(string path)
    {
        using var client = factory.CreateReadyClient();
        // The header makes each call authenticated, so the expected 403 comes on a call that
        // carries credentials.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");

        var response = await client.GetAsync(path);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}
