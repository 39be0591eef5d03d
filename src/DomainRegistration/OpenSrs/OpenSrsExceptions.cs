/*
 * Exception hierarchy for registrar failures: a base type, an authentication failure, a request
 * failure carrying an optional response code, and a not-found case whose message quotes the domain
 * name. Catching OpenSrsException covers every one of them.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public class OpenSrsException : Exception
{
    public OpenSrsException(string message)
        : base(message)
    {
    }

    public OpenSrsException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class OpenSrsAuthException : OpenSrsException
{
    public OpenSrsAuthException(string message)
        : base(message)
    {
    }
}

public sealed class OpenSrsRequestException : OpenSrsException
{
    /// <summary>
    /// Null when the response had no parseable code, or when the failure was raised before any code
    /// was read, such as an empty or unreadable body.
    /// </summary>
    public int? ResponseCode { get; }

    public OpenSrsRequestException(string message, int? responseCode = null)
        : base(message)
    {
        ResponseCode = responseCode;
    }
}

public sealed class OpenSrsDomainNotFoundException : OpenSrsException
{
    public OpenSrsDomainNotFoundException(string dnsName)
        : base($"No registration record was found for domain \"{dnsName}\".")
    {
    }
}
