using AlreLio.Api.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>
/// The pebble host with the certificate licence answered yes for this test host only, so the jobs
/// behind the licence check can be reached.
/// </summary>
public class LicensedHostFactory : PebbleHostFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddSingleton<IAlreLioLicenseChecker, CertificateLicensed>());
    }

    private sealed class CertificateLicensed : IAlreLioLicenseChecker
    {
        public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
