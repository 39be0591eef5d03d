using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Payload sent by a client to obtain an identity certificate.</summary>
public sealed class ClientEnrollmentCommand
{
	public required string EnrollmentToken { get; init; }

	public required string CsrPem { get; init; }

	public required AgentIdentityCustodyProfileKind CustodyProfile { get; init; }

	/// <summary>
	/// Both fingerprints may be null; only the token, CSR and custody profile must be sent.
	/// </summary>
	public string? PublicKeyFingerprintSha256 { get; init; }

	public string? NodeFingerprint { get; init; }
}

/// <summary>Identity of an agent, keyed by its client certificate thumbprint.</summary>
public sealed class AgentIdentity
{
	public required Guid ClientId { get; init; }

	public required string ClientName { get; init; }

	public required string ThumbprintSha256 { get; init; }
}

public sealed class AgentIdentityCredentialResult
{
	public required Guid ClientId { get; init; }

	public required string ClientCertificatePem { get; init; }

	public required string CaChainPem { get; init; }

	public required string ThumbprintSha256 { get; init; }

	public required string PublicKeyFingerprintSha256 { get; init; }

	public required DateTime NotAfterUtc { get; init; }
}

/// <summary>
/// Admin payload for installing an agent on a remote host over SSH.
/// </summary>
public sealed class AgentRemoteInstallRequest
{
	public required string Host { get; init; }

	public required string Username { get; init; }

	/// <summary>
	/// Defaults to the standard SSH port 22 when the admin omits it; any value supplied replaces it
	/// with no range check here.
	/// </summary>
	public int Port { get; init; } = 22;

	public required AgentRemoteInstallAuthKind AuthKind { get; init; }

	/// <summary>
	/// Password, key, passphrase and root password are all optional here, so nothing in this type
	/// requires the one matching AuthKind.
	/// </summary>
	public string? Password { get; init; }

	public string? PrivateKeyPem { get; init; }

	public string? PrivateKeyPassphrase { get; init; }

	public string? RootPassword { get; init; }

	/// <summary>
	/// When omitted, this holds the enum's zero value, not a required choice.
	/// </summary>
	public AgentAptReleaseChannel ReleaseChannel { get; init; }
}

/// <summary>Result of starting a remote install task.</summary>
public sealed class AgentRemoteInstallStartResult
{
	public required Guid TaskId { get; init; }
}

/// <summary>Alrelio admin task log line.</summary>
public sealed class AlreLioTaskLogLine
{
	public int Sequence { get; init; }

	/// <summary>
	/// Kind and Text start empty rather than null, so readers can skip null checks when a log line
	/// leaves them unset.
	/// </summary>
	public string Kind { get; init; } = string.Empty;

	public string Text { get; init; } = string.Empty;
}
