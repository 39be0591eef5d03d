/*
 * Issues agent client certificates by having the agent identity CA sign a caller's CSR, and
 * records each one as a credential row for the agent. There are three entry points: enrollment
 * redeems a one-time token, renewal keeps the current key, and rotation accepts a new key. All
 * three parse the CSR, compute its public key fingerprint, load the agent in a fresh context, then
 * call IssueAndSupersedeAsync. That method signs the certificate, retires earlier credentials,
 * adds the new row and calls SaveChangesAsync once, so agent and token edits made beforehand are
 * saved together with it.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Diagnostics;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Issues and rotates agent client identity certificates.
/// </summary>
public sealed class AgentIdentityCredentialService : IAgentIdentityCredentialService, IClientEnrollmentService
{
    /// <summary>
    /// Each public call opens its own short-lived context from this factory and disposes it when
    /// the call ends.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAgentIdentityCaService _agentIdentityCa;
    private readonly AgentsConfig _agentsConfig;

    /// <summary>
    /// Initializes the service.
    /// </summary>
    public AgentIdentityCredentialService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAgentIdentityCaService agentIdentityCa,
        AgentsConfig agentsConfig)
    {
        _dbFactory = dbFactory;
        _agentIdentityCa = agentIdentityCa;
        _agentsConfig = agentsConfig;
    }

    /// <inheritdoc />
    public Task<ClientEnrollmentResult> EnrollAsync(ClientEnrollmentCommand command, CancellationToken ct = default)
        => EnrollInternalAsync(command, ct);

    /// <inheritdoc />
    public async Task<AgentIdentityCredentialResult> RenewAsync(
        Guid agentId,
        string csrPem,
        string currentThumbprintSha256,
        CancellationToken ct = default)
    {
        // Inputs are checked before any parsing or database work, so a bad argument touches no
        // state.
        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("agent id is required.", nameof(agentId));
        }

        if (string.IsNullOrWhiteSpace(csrPem))
        {
            throw new ArgumentException("CSR PEM is required.", nameof(csrPem));
        }

        if (string.IsNullOrWhiteSpace(currentThumbprintSha256))
        {
            throw new ArgumentException("current thumbprint is required.", nameof(currentThumbprintSha256));
        }

        // The CSR is parsed before the database is opened, so a malformed PEM fails without a
        // query.
        var csrDer = ParseCsrDer(csrPem);
        var fingerprint = PlatformCaCrypto.ComputePublicKeyFingerprintSha256FromCsr(csrDer);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var agent = await LoadActiveAgentAsync(db, agentId, ct);
        // Only a credential that is neither revoked nor superseded and has not yet expired is
        // accepted, so an already expired certificate cannot be renewed.
        var current = await FindActiveCredentialAsync(db, agentId, currentThumbprintSha256, ct)
            ?? throw new InvalidOperationException("Active credential was not found.");

        // Renewal must reuse the key of the presented credential; a CSR with any other key is
        // rejected, with fingerprints compared case-insensitively.
        if (!string.Equals(
                current.PublicKeyFingerprintSha256,
                fingerprint,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "CSR public key does not match the active credential.");
        }

        // The custody profile comes from the credential, then from the agent, then defaults to
        // TpmBacked. Only the presented credential is retired; other active credentials of the
        // agent stay valid because revokeOthers is false.
        return await IssueAndSupersedeAsync(
            db,
            agent,
            csrDer,
            fingerprint,
            current.CustodyProfile ?? agent.IdentityCustodyProfile ??
            AgentIdentityCustodyProfileKind.TpmBacked,
            current.Id,
            revokeOthers: false,
            ct);
    }

    /// <inheritdoc />
    public async Task<AgentIdentityCredentialResult> RotateAsync(
        Guid agentId,
        string csrPem,
        AgentIdentityCustodyProfileKind custodyProfile,
        string publicKeyFingerprintSha256,
        string currentThumbprintSha256,
        CancellationToken ct = default)
    {
        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("agent id is required.", nameof(agentId));
        }

        if (string.IsNullOrWhiteSpace(csrPem))
        {
            throw new ArgumentException("CSR PEM is required.", nameof(csrPem));
        }

        if (string.IsNullOrWhiteSpace(publicKeyFingerprintSha256))
        {
            throw new ArgumentException("public key fingerprint is required.", nameof(publicKeyFingerprintSha256));
        }

        if (string.IsNullOrWhiteSpace(currentThumbprintSha256))
        {
            throw new ArgumentException("current thumbprint is required.", nameof(currentThumbprintSha256));
        }

        var csrDer = ParseCsrDer(csrPem);
        var fingerprint = PlatformCaCrypto.ComputePublicKeyFingerprintSha256FromCsr(csrDer);
        // Unlike renewal, the expected fingerprint comes from the caller. After trimming, it must
        // equal the CSR's own fingerprint, ignoring case.
        if (!string.Equals(
                fingerprint,
                publicKeyFingerprintSha256.Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("CSR public key fingerprint does not match the request.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var agent = await LoadActiveAgentAsync(db, agentId, ct);
        // The caller must name a credential that is still active. Its Id is not passed on, because
        // revokeOthers retires every active credential, this one included.
        var current = await FindActiveCredentialAsync(db, agentId, currentThumbprintSha256, ct)
            ?? throw new InvalidOperationException("Active credential was not found.");

        // These changes are made on the tracked agent and are saved by the SaveChangesAsync inside
        // IssueAndSupersedeAsync.
        agent.IdentityCustodyProfile = custodyProfile;
        agent.PublicKeyFingerprintSha256 = fingerprint;

        return await IssueAndSupersedeAsync(
            db,
            agent,
            csrDer,
            fingerprint,
            custodyProfile,
            supersedeCredentialId: null,
            revokeOthers: true,
            ct);
    }

    private async Task<ClientEnrollmentResult> EnrollInternalAsync(
        ClientEnrollmentCommand command,
        CancellationToken ct)
    {
        // Both checks name the command as the invalid argument, since the missing values are its
        // properties.
        if (string.IsNullOrWhiteSpace(command.EnrollmentToken))
        {
            throw new ArgumentException("Enrollment token is required.", nameof(command));
        }

        if (string.IsNullOrWhiteSpace(command.CsrPem))
        {
            throw new ArgumentException("CSR PEM is required.", nameof(command));
        }

        // The CA is made sure to exist before any signing material is loaded for it.
        await _agentIdentityCa.EnsureAgentIdentityCaExistsAsync(ct);
        var csrDer = ParseCsrDer(command.CsrPem);
        var fingerprint = PlatformCaCrypto.ComputePublicKeyFingerprintSha256FromCsr(csrDer);

        // The fingerprint check is optional: when the command carries no fingerprint, the CSR's
        // computed value is used as it is.
        if (!string.IsNullOrWhiteSpace(command.PublicKeyFingerprintSha256)
            && !string.Equals(
                fingerprint,
                command.PublicKeyFingerprintSha256.Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "CSR public key fingerprint does not match the enrollment request.");
        }

        // The token is trimmed before hashing, and the lookup matches on the hash only.
        var hash = PlatformCaCrypto.HashEnrollmentToken(command.EnrollmentToken.Trim());
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var token = await db.AgentEnrollmentTokens
                        .Include(t => t.Agent)
                        .FirstOrDefaultAsync(t => t.TokenHash == hash, ct)
                    ?? throw new InvalidOperationException("Enrollment token is invalid.");

        // Tokens are single use: any consumption time, even one set by an earlier call that failed
        // later, blocks reuse.
        if (token.ConsumedAtUtc is not null)
        {
            throw new InvalidOperationException("Enrollment token was already used.");
        }

        // The comparison is strict, so a token whose expiry equals the current time is still
        // accepted.
        if (token.ExpiresAtUtc < DateTime.UtcNow)
        {
            throw new InvalidOperationException("Enrollment token has expired.");
        }

        var agent = token.Agent;
        // Only the Revoked status blocks enrollment; agents in any other status can enroll.
        if (agent.Status == AgentAccessStatus.Revoked)
        {
            throw new InvalidOperationException("Agent is revoked.");
        }

        agent.IdentityCustodyProfile = command.CustodyProfile;
        agent.PublicKeyFingerprintSha256 = fingerprint;
        // A blank node fingerprint is stored as null rather than as whitespace.
        agent.NodeFingerprint = string.IsNullOrWhiteSpace(command.NodeFingerprint)
            ? null
            : command.NodeFingerprint.Trim();
        // The attestation status is set only when none is recorded, so an existing value is kept.
        agent.AttestationStatus ??= AgentAttestationStatusKind.NotRequired;
        // The token is consumed in the same context as the new credential, so both are saved
        // together. If signing throws first, nothing is saved and the token stays unused.
        token.ConsumedAtUtc = DateTime.UtcNow;
        agent.SetupFailedAtUtc = null;

        var issued = await IssueAndSupersedeAsync(
            db,
            agent,
            csrDer,
            fingerprint,
            command.CustodyProfile,
            supersedeCredentialId: null,
            revokeOthers: true,
            ct);

        // The enrollment result copies the issued values except the public key fingerprint.
        return new ClientEnrollmentResult
        {
            ClientId = issued.ClientId,
            ClientCertificatePem = issued.ClientCertificatePem,
            CaChainPem = issued.CaChainPem,
            ThumbprintSha256 = issued.ThumbprintSha256,
            NotAfterUtc = issued.NotAfterUtc
        };
    }

    private async Task<AgentIdentityCredentialResult> IssueAndSupersedeAsync(
        AlreLioDbContext db,
        AgentEntity agent,
        byte[] csrDer,
        string fingerprint,
        AgentIdentityCustodyProfileKind custodyProfile,
        Guid? supersedeCredentialId,
        bool revokeOthers,
        CancellationToken ct)
    {
        var validityDays = _agentsConfig.AgentIdentityCertificateValidityDays;
        // Signing material and the trust chain are loaded on each issue rather than cached here.
        var (caPkcs8, agentCaDer) = await _agentIdentityCa.LoadSigningMaterialAsync(ct);
        var (agentCaChainDer, platformCaDer) = await _agentIdentityCa.GetTrustChainDerAsync(ct);

        // The subject carries the agent's name, while the agent Id is passed separately to the
        // signer.
        var subject = $"CN=cp-client-{agent.Name}";
        var signedDer = PlatformCaCrypto.SignAgentIdentityCertificate(
            caPkcs8,
            agentCaDer,
            subject,
            agent.Id,
            csrDer,
            validityDays);

        // The signed DER is loaded only to compute its thumbprint and read its expiry, and the
        // certificate is disposed when the method ends.
        using var signed = X509CertificateLoader.LoadCertificate(signedDer);
        var thumbprint = PlatformCaCrypto.ComputeThumbprintSha256(signed);
        var now = DateTime.UtcNow;

        // The query selects every credential not yet revoked or superseded, expired ones included,
        // and stamps both times on each with the same instant.
        if (revokeOthers)
        {
            var others = await db.AgentCredentials
                .Where(c => c.IdAgent == agent.Id && c.RevokedAtUtc == null && c.SupersededAtUtc == null)
                .ToListAsync(ct);
            foreach (var other in others)
            {
                other.RevokedAtUtc = now;
                other.SupersededAtUtc = now;
            }
        }
        else if (supersedeCredentialId is { } previousId)
        {
            // The lookup is scoped to the agent, so a credential Id belonging to another agent is
            // ignored, as is a missing one.
            var previous = await db.AgentCredentials
                .FirstOrDefaultAsync(c => c.Id == previousId && c.IdAgent == agent.Id, ct);
            if (previous is not null)
            {
                previous.SupersededAtUtc = now;
                previous.RevokedAtUtc = now;
            }
        }

        // The new credential stores its thumbprint and key fingerprint, which
        // FindActiveCredentialAsync later matches during renewal or rotation.
        db.AgentCredentials.Add(new AgentCredentialEntity
        {
            Id = Guid.NewGuid(),
            IdAgent = agent.Id,
            ThumbprintSha256 = thumbprint,
            PublicKeyFingerprintSha256 = fingerprint,
            CustodyProfile = custodyProfile,
            NotAfterUtc = signed.NotAfter.ToUniversalTime(),
            IssuedAtUtc = now
        });

        // This single save commits the retirements, the new row and any changes the caller made to
        // the agent or token.
        await db.SaveChangesAsync(ct);

        using var agentCaChain = X509CertificateLoader.LoadCertificate(agentCaChainDer);
        using var platformCaCert = X509CertificateLoader.LoadCertificate(platformCaDer);
        // The chain is returned as PEM with the agent CA certificate first and the platform CA
        // certificate after it.
        var caChain = CertificatePem.Combine([agentCaChain, platformCaCert]);

        return new AgentIdentityCredentialResult
        {
            ClientId = agent.Id,
            ClientCertificatePem = signed.ExportCertificatePem(),
            CaChainPem = caChain,
            ThumbprintSha256 = thumbprint,
            PublicKeyFingerprintSha256 = fingerprint,
            NotAfterUtc = signed.NotAfter.ToUniversalTime()
        };
    }

    private static async Task<AgentEntity> LoadActiveAgentAsync(
        AlreLioDbContext db,
        Guid agentId,
        CancellationToken ct)
    {
        // A missing agent and a revoked agent both fail with InvalidOperationException, so callers
        // cannot tell the two apart by exception type.
        var agent = await db.Agents.FirstOrDefaultAsync(a => a.Id == agentId, ct)
                    ?? throw new InvalidOperationException("Agent was not found.");
        if (agent.Status == AgentAccessStatus.Revoked)
        {
            throw new InvalidOperationException("Agent is revoked.");
        }

        return agent;
    }

    private static async Task<AgentCredentialEntity?> FindActiveCredentialAsync(
        AlreLioDbContext db,
        Guid agentId,
        string thumbprintSha256,
        CancellationToken ct)
    {
        // The thumbprint is trimmed and lowercased before the equality test in the query.
        var normalized = thumbprintSha256.Trim().ToLowerInvariant();
        return await db.AgentCredentials.FirstOrDefaultAsync(
            c => c.IdAgent == agentId
                 && c.ThumbprintSha256 == normalized
                 && c.RevokedAtUtc == null
                 && c.SupersededAtUtc == null
                 && c.NotAfterUtc > DateTime.UtcNow,
            ct);
    }

    private static byte[] ParseCsrDer(string csrPem)
    {
        var builder = new System.Text.StringBuilder();
        // Carriage returns are removed and empty lines dropped, so PEM with CRLF line endings
        // parses the same as PEM with LF endings.
        var lines = csrPem.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var inside = false;
        foreach (var raw in lines)
        {
            // Text before the BEGIN marker is skipped, and the marker line itself adds nothing to
            // the base64 body.
            if (raw.Contains("BEGIN CERTIFICATE REQUEST", StringComparison.OrdinalIgnoreCase))
            {
                inside = true;
                continue;
            }

            if (raw.Contains("END CERTIFICATE REQUEST", StringComparison.OrdinalIgnoreCase))
            {
                // Parsing stops at the END marker; if that marker is missing, every line after
                // BEGIN is taken as body.
                break;
            }

            if (inside)
            {
                builder.Append(raw.Trim());
            }
        }

        // An input with no BEGIN marker, or with an empty body, gives an empty builder and fails
        // here.
        if (builder.Length == 0)
        {
            throw new ArgumentException("CSR PEM must contain a CERTIFICATE REQUEST block.", nameof(csrPem));
        }

        // A body that is not valid base64 makes Convert.FromBase64String throw a FormatException.
        return Convert.FromBase64String(builder.ToString());
    }
}
