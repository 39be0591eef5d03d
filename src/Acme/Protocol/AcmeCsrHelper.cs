/*
 * Produces the DER CSR sent to the ACME finalize endpoint. It either creates a fresh P-256 key and
 * a CSR carrying the names as CN and SANs, or strips the armor lines from a caller's PEM CSR and
 * decodes the base64 body.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AlreLio.Acme.Protocol;

internal static class AcmeCsrHelper
{
	public static (byte[] CsrDer, string PrivateKeyPem) CreateSigningRequest(
		string commonName,
		IReadOnlyList<string> subjectAlternativeNames)
	{
		using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var request = new CertificateRequest(
			new X500DistinguishedName($"CN={commonName}"),
			ecdsa,
			HashAlgorithmName.SHA256);

		// The common name is always the first SAN. SANs equal to it ignoring case are skipped so
		// it is not listed twice, and the others are trimmed.
		var sans = new List<string> { commonName };
		foreach (string san in subjectAlternativeNames)
		{
			if (!string.IsNullOrWhiteSpace(san) && !san.Equals(commonName, StringComparison.OrdinalIgnoreCase))
				sans.Add(san.Trim());
		}

		if (sans.Count > 0)
		{
			var subjectNames = new SubjectAlternativeNameBuilder();
			foreach (string dns in sans)
				subjectNames.AddDnsName(dns);

			request.CertificateExtensions.Add(subjectNames.Build(critical: false));
		}

		byte[] csrDer = request.CreateSigningRequest();
		// The ECDsa is disposed when the method returns, so the caller keeps the key only as this
		// PEM.
		string privateKeyPem = ecdsa.ExportPkcs8PrivateKeyPem();
		return (csrDer, privateKeyPem);
	}

	public static byte[] DecodePem(string pem)
	{
		var sb = new StringBuilder();
		// Lines beginning with five dashes, the BEGIN and END markers, are dropped and the rest
		// are joined. Any header lines inside the block would reach FromBase64String and make it
		// throw.
		foreach (string line in pem.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
		{
			if (line.StartsWith("-----", StringComparison.Ordinal))
				continue;

			sb.Append(line.Trim());
		}

		if (sb.Length == 0)
			throw new ArgumentException("PEM block is empty.", nameof(pem));

		return Convert.FromBase64String(sb.ToString());
	}
}
