/*
 * Converts between bytes and the unpadded URL-safe base64 that JWS and ACME use.
 */
using System.Text;

namespace AlreLio.Acme.Protocol;

internal static class AcmeBase64Url
{
	public static string Encode(ReadOnlySpan<byte> data)
	{
		string encoded = Convert.ToBase64String(data, Base64FormattingOptions.None);
		return encoded.TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	public static string Encode(string text) => Encode(Encoding.UTF8.GetBytes(text));

	public static byte[] Decode(string encoded)
	{
		string normalized = encoded.Replace('-', '+').Replace('_', '/');
		// Restores padding before decoding: a 22-character input has remainder 2, so two '=' are
		// appended. A remainder of 1 cannot come from valid data, and FromBase64String throws on
		// it.
		int mod = normalized.Length % 4;
		if (mod > 0)
			normalized = normalized.PadRight(normalized.Length + (4 - mod), '=');

		return Convert.FromBase64String(normalized);
	}
}
