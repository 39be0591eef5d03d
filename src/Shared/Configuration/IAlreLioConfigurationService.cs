/*
 * Contract for loading and reloading the app configuration, reading licensing from the conf file,
 * and resolving the public server URLs.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Configuration;

public interface IAlreLioConfigurationService
{
  AppConfig LoadConfiguration();

  LicensingConfig ReadLicensingFromConfFile();

  void ReloadConfiguration();

  string GetPublicServerUrl();

  string GetAgentPublicServerUrl();
}
