using AlreLio.Shared.Configuration;
using Microsoft.Extensions.Hosting;

namespace AlreLio.Configuration;

/// <summary>
/// Reads Aurora licensing from conf on demand so web, SSH agent, ACME, and CLI share one source of truth.
/// </summary>
public sealed class AlreLioLicensingOptionsProvider : IAlreLioLicensingOptions
{
    private readonly IAlreLioConfigurationService _configuration;
    private readonly IHostEnvironment _hostEnvironment;

    public AlreLioLicensingOptionsProvider(
        IAlreLioConfigurationService configuration,
        IHostEnvironment hostEnvironment)
    {
        _configuration = configuration;
        _hostEnvironment = hostEnvironment;
    }

    /// <summary>
    /// A new object is built on every access from a fresh file read, so a change to the conf file
    /// applies without a restart. A missing file makes this getter throw.
    /// </summary>
    public AlreLioLicensingOptions Current
    {
        get
        {
            var licensing = _configuration.ReadLicensingFromConfFile();
            return new AlreLioLicensingOptions
            {
                AuthBaseUrl = AlreLioLicensingAuthBaseUrl.Resolve(
                    licensing.AuthBaseUrl,
                    _hostEnvironment.IsEnvironment("Testing")),
            };
        }
    }
}
