/*
 * Starts the server through the shared AlreLioHostFactory and checks that GET /health answers 200
 * OK.
 */
using System.Net;

namespace AlreLio.Tests;

public sealed class StartTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task The_started_server_answers_health()
    {
        using var client = factory.CreateClient();

        var response = await client.GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }
}
