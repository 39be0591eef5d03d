namespace AlreLio.Acme.Protocol;

/// <summary>
/// An ACME request the CA refused; <see cref="StatusCode"/> is the HTTP status when one was received.
/// </summary>
public sealed class AcmeRequestException : Exception
{
	public AcmeRequestException(string message, int? statusCode = null)
		: base(message)
	{
		StatusCode = statusCode;
	}

	public int? StatusCode { get; }
}
