namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// User-facing copy when a catalogue certificate row has been removed (decommissioned).
/// </summary>
public static class CertificateCatalogueDecommissionMessages
{
	/// <summary>
	/// Shown to operators after a catalogue row is removed.
	/// </summary>
	public const string OperatorCatalogueRemoved =
		"Catalogue entry removed.";

	/// <summary>
	/// Tells operators that issuance is blocked until the certificate is recreated.
	/// </summary>
	public const string OperatorIssuanceBlocked =
		"Certificate was removed from the catalogue. Create it again in Certificates before issuing.";

	/// <summary>
	/// Agent-facing text. It gives no steps the agent could take itself.
	/// </summary>
	public const string AgentIssuanceBlocked =
		"Issuance is not available because this certificate was removed from the catalogue.";
}
