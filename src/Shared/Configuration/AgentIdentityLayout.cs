/*
 * Builds the on-disk paths of an agent identity bundle by joining fixed file names onto a
 * caller-supplied identity directory, and names sealed key files under a keys directory after a
 * sanitized label. The Default* constants give standard locations, but the path helpers never read
 * them: the directory is always passed in.
 */
namespace AlreLio.Shared.Configuration;

/// <summary>Filesystem layout helpers for agent identity bundles under <c>AgentIdentityPath</c>.</summary>
public static class AgentIdentityLayout {
  public const string DefaultIdentityPath = "/var/lib/alrelio-agent/identity";
  public const string DefaultKeysPath = "/var/lib/alrelio-agent/keys";
  public const string DefaultStatePath = "/var/lib/alrelio-agent/state";
  public const string DefaultInstallSecretPath = "/etc/alrelio/agent-identity.secret";

  public const string AgentIdFileName = "agent-id";
  public const string AgentCertFileName = "agent.crt";
  public const string TrustCaFileName = "alrelio-ca.crt";
  public const string IdentityPubFileName = "identity.pub";
  public const string IdentityMetaFileName = "identity.meta.json";
  public const string AgentKeyEncFileName = "agent.key.enc";
  public const string KeyRefFileName = "client.keyref";

  public static string AgentIdPath(string identityPath) => Path.Combine(identityPath, AgentIdFileName);
  public static string AgentCertPath(string identityPath) => Path.Combine(identityPath, AgentCertFileName);
  public static string TrustCaPath(string identityPath) => Path.Combine(identityPath, TrustCaFileName);
  public static string IdentityPubPath(string identityPath) => Path.Combine(identityPath, IdentityPubFileName);
  public static string IdentityMetaPath(string identityPath) => Path.Combine(identityPath, IdentityMetaFileName);
  public static string AgentKeyEncPath(string identityPath) => Path.Combine(identityPath, AgentKeyEncFileName);
  public static string KeyRefPath(string identityPath) => Path.Combine(identityPath, KeyRefFileName);

  /// <summary>
  /// Example: keysPath "/k" with label "tpm key/1" gives "/k/tpm_key_1.key.enc", and a blank or
  /// null label gives "/k/key.key.enc".
  /// </summary>
  public static string SealedKeyPath(string keysPath, string objectLabel) =>
    Path.Combine(keysPath, SanitizeLabel(objectLabel) + ".key.enc");

  /// <summary>
  /// Keeps ASCII letters, digits, '-' and '_' and turns every other character into '_', so a label
  /// cannot add separators or dots to the file name. Length is preserved, which means "a.b" and
  /// "a/b" map to the same file.
  /// </summary>
  private static string SanitizeLabel(string label) {
    if (string.IsNullOrWhiteSpace(label)) {
      return "key";
    }
    return new string(label.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
  }
}
