/*
 * Authenticates management API calls by comparing a Bearer token from the Authorization header
 * with a single expected admin token, and grants every permission to a caller whose token matches.
 * The expected token is worked out on first use, in this order: a fixed value in the Testing
 * environment, then configuration, then an encrypted database row decrypted through the key
 * management core, then a fixed bootstrap value. The result is cached under a lock until
 * ReloadCredentials clears it.
 */
using AlreLio.Data;
using AlreLio.Kmc;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace AlreLio.Api.Auth;

public sealed class ManagementAuthorizer : IManagementAuthorizer
{
    private readonly IHostEnvironment _environment;
    private readonly IConfiguration _configuration;
    private readonly IDbContextFactory<AlreLioDbContext>? _dbFactory;
    private readonly IKeyManagementCore? _kmc;
    private readonly ILogger<ManagementAuthorizer>? _logger;
    /// <summary>
    /// Guards _cachedExpectedToken, so concurrent requests wait for one resolution instead of each
    /// querying configuration and the database.
    /// </summary>
    private readonly Lock _gate = new();
    private string? _cachedExpectedToken;

    public ManagementAuthorizer(
        IHostEnvironment environment,
        IConfiguration configuration,
        IDbContextFactory<AlreLioDbContext>? dbFactory,
        IKeyManagementCore? kmc,
        ILogger<ManagementAuthorizer>? logger = null)
    {
        _environment = environment;
        _configuration = configuration;
        _dbFactory = dbFactory;
        _kmc = kmc;
        _logger = logger;
    }

    /// <summary>
    /// Clearing the cache makes the next validation read configuration and the database again, so a
    /// newly stored token takes effect without a restart.
    /// </summary>
    public void ReloadCredentials()
    {
        lock (_gate)
        {
            _cachedExpectedToken = null;
        }
    }

    public ManagementPrincipal? ValidateToken(string token)
    {
        var expected = GetExpectedAdminTokenOrNull();
        if (expected is null)
            return null;

        // Case-sensitive ordinal comparison; any mismatch yields no principal rather than an
        // error.
        if (!string.Equals(token, expected))
            return null;

        return new ManagementPrincipal("admin", token, IsAdmin: true);
    }

    public ManagementPrincipal? Authenticate(HttpContext ctx)
    {
        if (!ctx.Request.Headers.TryGetValue("Authorization", out var authHeader))
            return null;

        var authHeaderStr = authHeader.ToString();
        if (!authHeaderStr.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;

        // For "Bearer  abc " the slice after the seven-character prefix is " abc ", which is
        // trimmed to "abc" before validation.
        var token = authHeaderStr["Bearer ".Length..].Trim();
        return ValidateToken(token);
    }

    /// <summary>
    /// The permission argument is ignored, and every principal this class creates has IsAdmin set
    /// to true, so any authenticated caller passes every check.
    /// </summary>
    public bool IsAuthorized(ManagementPrincipal principal, string permission) => principal.IsAdmin;

    private string? GetExpectedAdminTokenOrNull()
    {
        lock (_gate)
        {
            // A null result is indistinguishable from an empty cache, so after a database failure
            // each later call retries resolution until a non-null token is cached.
            if (_cachedExpectedToken is not null)
                return _cachedExpectedToken;

            var result = ResolveExpectedAdminTokenUnsafe();
            _cachedExpectedToken = result;
            return result;
        }
    }

    private string? ResolveExpectedAdminTokenUnsafe()
    {
        if (_environment.IsEnvironment("Testing"))
            return "123456";

        // The sectioned key is read first and the double-underscore spelling second; a blank value
        // falls through to the database lookup instead of being used.
        var token = _configuration["AlreLio:ManagementAdminToken"]
                    ?? _configuration["AlreLio__ManagementAdminToken"];
        if (!string.IsNullOrWhiteSpace(token))
            return token.Trim();

        // Without a database factory or key management core there is no store to read, so the
        // bootstrap value is returned and then cached.
        if (_dbFactory is null || _kmc is null)
        {
            _logger?.LogCritical(
                "Using insecure fallback management token (123456). Set AlreLio:ManagementAdminToken or use PostgreSQL+migration.");
            return "123456";
        }

        try
        {
            using var db = _dbFactory.CreateDbContext();
            // Only the first row for tenant "system" and type "management-admin-token" is used,
            // and its decrypted text is returned untrimmed, unlike the configured token.
            var row = db.EncryptedSecrets
                .AsNoTracking()
                .FirstOrDefault(e => e.TenantId == "system" && e.SecretType == "management-admin-token");

            if (row is not null)
                return EncryptedSecretFactory.DecryptUtf8(row, _kmc);

            _logger?.LogWarning(
                "No management admin token in database (tenant=system, type=management-admin-token). Bootstrap token '123456' is active; store a real token to disable bootstrap access.");
            return "123456";
        }
        catch (Exception ex)
        {
            // Returning null makes ValidateToken reject every token until a later call reaches the
            // database successfully.
            _logger?.LogError(ex, "Failed to load encrypted management token from Postgres.");
            return null;
        }
    }
}
