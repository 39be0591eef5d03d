/*
 * Task type strings for the issue and revoke steps of a rekey.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificateRekeyTaskTypes
{
	public const string Issue = "certificate.rekey.issue";
	public const string Revoke = "certificate.rekey.revoke";
}
