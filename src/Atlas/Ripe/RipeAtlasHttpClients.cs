namespace AlreLio.Atlas.Ripe;

/// <summary>Named HttpClient for RIPE Atlas API.</summary>
public static class RipeAtlasHttpClients
{
    /// <summary>
    /// This key must match the name used when registering the client with IHttpClientFactory.
    /// </summary>
    public const string Api = "RipeAtlas.Api";
}
