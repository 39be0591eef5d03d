/*
 * Registers the named ACME HTTP client and the issuance services as singletons, so one order
 * client and its key store, challenge handlers and writer are shared by every caller.
 */
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Acme;

/// <summary>
/// Registers native ACME issuance services.
/// </summary>
public static class AcmeServiceCollectionExtensions
{
	/// <summary>
	/// Adds AlreLio native ACME certificate issuance.
	/// </summary>
	public static IServiceCollection AddAlreLioAcmeIssuance(this IServiceCollection services)
	{
		services.AddHttpClient(
			"alrelio-acme",
			client =>
			{
				// The order client requests this client by the same "alrelio-acme" name; if either
				// side is renamed, the factory hands out a client without this timeout and
				// User-Agent.
				client.Timeout = TimeSpan.FromMinutes(10);
				client.DefaultRequestHeaders.UserAgent.ParseAdd("AlreLio-Acme/1.0");
			});

		services.AddHttpClient();
		services.AddSingleton<AcmeAccountKeyStore>();
		services.AddSingleton<AcmeDNS01CallbackChallengeHandler>();
		services.AddSingleton<AcmeDNS01ChallengeHandler>();
		services.AddSingleton<AcmeCertificateWriter>();
		services.AddSingleton<IAcmeOrderClient, AcmeOrderClient>();
		return services;
	}
}
