/*
 * Wraps a P-256 ECDSA key used as the ACME account key. It can be generated or imported from PEM,
 * and exported as PKCS#8 PEM for storage. It is published as a public JWK, hashed into an RFC 7638
 * thumbprint, and signs JWS input. The DNS-01 TXT value is the SHA-256 of the challenge token
 * joined to that thumbprint. The instance owns the ECDsa and disposes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlreLio.Acme.Protocol;

/// <summary>
/// ECDSA P-256 account key for ACME JWS signing.
/// </summary>
public sealed class AcmeAccountKey : IDisposable
{
	private readonly ECDsa _ecdsa;

	private AcmeAccountKey(ECDsa ecdsa) => _ecdsa = ecdsa;

	internal static AcmeAccountKey Generate() =>
		new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

	internal static AcmeAccountKey FromPem(string pem)
	{
		var ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(pem.AsSpan());
		return new AcmeAccountKey(ecdsa);
	}

	public string ToPem() => _ecdsa.ExportPkcs8PrivateKeyPem();

	public JsonElement PublicJwk
	{
		get
		{
			ECParameters p = _ecdsa.ExportParameters(false);
			string x = AcmeBase64Url.Encode(p.Q.X!);
			string y = AcmeBase64Url.Encode(p.Q.Y!);
			using var doc = JsonDocument.Parse($$"""{"kty":"EC","crv":"P-256","x":"{{x}}","y":"{{y}}"}""");
			return doc.RootElement.Clone();
		}
	}

	public string JwkThumbprint()
	{
		ECParameters p = _ecdsa.ExportParameters(false);
		string x = AcmeBase64Url.Encode(p.Q.X!);
		string y = AcmeBase64Url.Encode(p.Q.Y!);
		// The members must stay in lexicographic order (crv, kty, x, y) with no whitespace,
		// because the thumbprint hashes these exact bytes; PublicJwk's member order does not
		// matter since it is only parsed.
		var json = $$"""{"crv":"P-256","kty":"EC","x":"{{x}}","y":"{{y}}"}""";
		byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
		return AcmeBase64Url.Encode(hash);
	}

	public string ComputeDNS01TxtValue(string challengeToken)
	{
		string keyAuthorization = $"{challengeToken}.{JwkThumbprint()}";
		byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(keyAuthorization));
		return AcmeBase64Url.Encode(digest);
	}

	public byte[] SignJwsPayload(string protectedSegment, string payloadSegment)
	{
		byte[] signingInput = Encoding.ASCII.GetBytes($"{protectedSegment}.{payloadSegment}");
		// IEEE P1363 output is the fixed-length r||s form that JWS ES256 expects, not a
		// DER-encoded signature.
		return _ecdsa.SignData(signingInput, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
	}

	public void Dispose() => _ecdsa.Dispose();
}
