/*
 * Describes one issuance: the binding whose names are ordered, an optional caller CSR with its
 * key, an email override, the staging flag and DNS-01 callback settings.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Acme;

/// <summary>
/// Parameters for a native ACME certificate order.
/// </summary>
public sealed class AcmeOrderIssueRequest
{
	public required Guid RequestId { get; init; }
	public required EffectiveTlsCertificate Binding { get; init; }
	public string? CsrPem { get; init; }
	public string? PrivateKeyPem { get; init; }
	public string? Email { get; init; }
	public required bool UseStaging { get; init; }
	public AcmeDNS01CallbackConfig? DNSChallengeCallback { get; init; }
}
