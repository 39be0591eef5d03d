using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Load / create-time proof for registrar providers: perform a harmless provider-API round-trip
/// against <paramref name="environmentKind"/> so a wrong-environment, wrong-IP-whitelist,
/// wrong-creds key is refused before a row persists. Never silently "accept any key".
/// </summary>
public interface IRegistrarProviderConnectionVerifier
{
  /// <summary>
  /// Throws on failure so the provider row is never saved.
  /// </summary>
  Task VerifyAsync(
      RegistrarProviderType providerType,
      string resellerUsername,
      string environmentKind,
      string serverAddress,
      string apiKey,
      string testDnsName,
      CancellationToken ct = default);

  /// <summary>
  /// Load-verify a <em>saved</em> provider row through one code path: when no override API key is
  /// given, the stored ciphertext is decrypted and verified — the verify-or-refuse invariant never stands down.
  /// </summary>
  Task VerifyStoredAsync(
      RegistrarProviderEntity provider,
      string overrideApiKey,
      string testDnsName,
      CancellationToken ct = default);
}
