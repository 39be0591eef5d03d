/*
 * Tests login and bearer checks on the shared host. Logging in with the management token returns a
 * session token, and /me accepts it as the admin user. A wrong token, or a management call without
 * that token sent as Bearer, gets 401.
 */
using System.Net;
using System.Net.Http.Json;

namespace AlreLio.Tests.Host;

public sealed class AuthTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task Login_with_the_management_token_gives_a_session_for_the_management_api()
    {
        using var client = factory.CreateClient();

        // The /me call sends the session token returned by login, not the management token.
        var login = await (await client.PostAsJsonAsync("/v1/api/auth/login", new { token = HostTestSupport.ManagementToken })).JsonAsync();
        using var me = new HttpRequestMessage(HttpMethod.Get, "/v1/api/auth/me");
        me.Headers.Add("Authorization", "Bearer " + login.GetProperty("token").GetString());
        var identity = await (await client.SendAsync(me)).JsonAsync();

        Assert.True(login.GetProperty("isAdmin").GetBoolean());
        Assert.Equal("admin", identity.GetProperty("userId").GetString());
    }

    [Fact]
    public async Task Login_with_a_wrong_token_is_refused()
    {
        using var client = factory.CreateClient();

        var response = await client.PostAsJsonAsync("/v1/api/auth/login", new { token = "654321" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Bearer 654321")]
    [InlineData("Basic 123456")]
    public async Task A_management_call_without_the_token_as_bearer_is_refused(string? authorization)
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        // ManagementClientAsync sets the Bearer header as a default, so it is cleared here. Each
        // case then sends only its own header, or none.
        client.DefaultRequestHeaders.Authorization = null;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/api/management/task");
        if (authorization is not null)
        {
            // TryAddWithoutValidation sends each value exactly as written.
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        var response = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
