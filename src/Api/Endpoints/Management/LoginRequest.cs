namespace AlreLio.Api.Endpoints.Management
{
    /// <summary>
    /// Represents a login request containing the authentication token.
    /// </summary>
    public sealed record LoginRequest(string Token);
}
