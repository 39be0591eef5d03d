namespace AlreLio.Acme;

/// <summary>
/// ACME directory URLs. Let's Encrypt by default; <c>ACME_DIRECTORY_URL</c> and
/// <c>ACME_STAGING_DIRECTORY_URL</c> point production or staging at another CA (e.g. a local test CA).
/// </summary>
public static class AcmeWellKnownDirectories
{
	public const string LetsEncryptProduction = "https://acme-v02.api.letsencrypt.org/directory";
	public const string LetsEncryptStaging = "https://acme-staging-v02.api.letsencrypt.org/directory";

	public const string DirectoryUrlEnvVar = "ACME_DIRECTORY_URL";
	public const string StagingDirectoryUrlEnvVar = "ACME_STAGING_DIRECTORY_URL";

	public static Uri Resolve(bool useStaging)
	{
		string? configured = Environment.GetEnvironmentVariable(useStaging ? StagingDirectoryUrlEnvVar : DirectoryUrlEnvVar);
		return new Uri(string.IsNullOrWhiteSpace(configured)
			? (useStaging ? LetsEncryptStaging : LetsEncryptProduction)
			: configured.Trim());
	}
}
