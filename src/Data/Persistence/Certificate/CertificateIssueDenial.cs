namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Agent-facing failure text and operator-facing failure reason for an issuance authorization denial.</summary>
public sealed record CertificateIssueDenial(string AgentError, string OperatorFailureReason);
