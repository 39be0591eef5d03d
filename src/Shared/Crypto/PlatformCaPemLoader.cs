using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace AlreLio.Shared.Crypto;

/// <summary>Load the platform root from a mounted PEM file (API volume file, or bundled trust file).</summary>
public static class PlatformCaPemLoader {
  /// <summary>
  /// Legacy <c>trust/ca.crt</c> may contain the agent identity intermediate followed by the
  /// platform root. This helper is explicit transitional compatibility, not a permanent default:
  /// it refuses single-certificate CA material because an identity CA cannot establish platform
  /// authority.
  /// </summary>
  public static bool TryLoadAgentIdentityCaFromTrustFile(string trustCaPath, out X509Certificate2? agentIdentityCa) {
    // Expects the identity intermediate first and the root after it; a single-certificate file is
    // rejected.
    agentIdentityCa = null;
    if (string.IsNullOrWhiteSpace(trustCaPath) || !File.Exists(trustCaPath)) {
      return false;
    }
    List<string> blocks = ExtractPemCertificateBlocks(File.ReadAllText(trustCaPath));
    if (blocks.Count < 2) {
      return false;
    }

    // Only the first block is returned; any later blocks are ignored.
    agentIdentityCa = X509Certificate2.CreateFromPem(blocks[0].AsSpan());
    return true;
  }

  public static X509Certificate2 LoadTrustCaFromFile(string trustCaPath) {
    if (string.IsNullOrWhiteSpace(trustCaPath)) {
      throw new ArgumentException("trustCaPath is required.", nameof(trustCaPath));
    }
    if (!File.Exists(trustCaPath)) {
      throw new FileNotFoundException($"Platform CA file not found: {trustCaPath}", trustCaPath);
    }
    string pem = File.ReadAllText(trustCaPath);
    return LoadSingleCertificateFromPem(pem, trustCaPath);
  }

  /// <summary>
  /// Legacy transitional extraction of the platform root from a single-file trust bundle whose
  /// final PEM certificate is <c>PlatformRoot.CaCertificate</c>. Active runtime paths must not use it.
  /// </summary>
  public static bool TryLoadTrustCaFromClientBundle(string clientCertPath, out X509Certificate2? trustCa) {
    trustCa = null;

    if (string.IsNullOrWhiteSpace(clientCertPath) || !File.Exists(clientCertPath)) {
      return false;
    }

    string pem = File.ReadAllText(clientCertPath);
    List<string> certBlocks = ExtractPemCertificateBlocks(pem);

    // Active paths require the agent-identity intermediate plus platform root.
    if (certBlocks.Count < 2) {
      return false;
    }

    // The last block is taken as the root, matching the intermediate-then-root order.
    trustCa = X509Certificate2.CreateFromPem(certBlocks[^1].AsSpan());
    return true;
  }

  /// <summary>
  /// Loads the client leaf cert and key for mTLS (Api binds <see cref="Microsoft.AspNetCore.Http.HttpContext.Connection.ClientCertificate"/>).
  /// </summary>
  public static X509Certificate2 LoadClientLeafCertificate(string clientCertPath, string clientKeyPath) {
    if (string.IsNullOrWhiteSpace(clientCertPath) || string.IsNullOrWhiteSpace(clientKeyPath)) {
      throw new InvalidOperationException("ClientCertPath and ClientKeyPath are required.");
    }
    string certPem = File.ReadAllText(clientCertPath);
    string keyPem = File.ReadAllText(clientKeyPath);
    List<string> blocks = ExtractPemCertificateBlocks(certPem);
    // A chained client PEM yields only its leaf; a file with no recognised block is passed through
    // whole so CreateFromPem reports the error.
    string certOnly = blocks.Count > 0 ? blocks[0] : certPem;
    // Throws if the key does not match the leaf certificate.
    return X509Certificate2.CreateFromPem(certOnly.AsSpan(), keyPem.AsSpan());
  }

  private static X509Certificate2 LoadSingleCertificateFromPem(string pem, string pathForErrors) {
    // Root-only trust material is the last certificate in the single-file contract.
    List<string> blocks = ExtractPemCertificateBlocks(pem);
    if (blocks.Count == 0) {
      throw new InvalidOperationException($"No certificate block found in {pathForErrors}.");
    }
    // With several blocks the last one wins: a bundle ordered intermediate then root loads the
    // root.
    if (blocks.Count != 1) {
      return X509Certificate2.CreateFromPem(blocks[^1].AsSpan());
    }
    return X509Certificate2.CreateFromPem(blocks[0].AsSpan());
  }

  private static List<string> ExtractPemCertificateBlocks(string pem) {
    List<string> blocks = [];
    string[] lines = NormalizePemBoundaries(pem).Split('\n', StringSplitOptions.None);
    bool inCert = false;
    StringBuilder sb = new();
    foreach (string line in lines) {
      // Matching is by substring and ignores case; a BEGIN line reached without a matching END
      // discards the unfinished block.
      if (line.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase)) {
        inCert = true;
        sb.Clear();
        sb.AppendLine(line);
        continue;
      }
      if (inCert) {
        sb.AppendLine(line);
        if (line.Contains("END CERTIFICATE", StringComparison.OrdinalIgnoreCase)) {
          blocks.Add(sb.ToString());
          inCert = false;
        }
      }
    }
    return blocks;
  }

  /// <summary>
  /// Some Ansible <c>copy</c> operations append a PEM trailing newline, then a second module pass appends
  /// another or omits the final EOL before the next <c>-----BEGIN</c>. Normalize to exactly one <c>\n</c>
  /// after each <c>-----END …-----</c> when another certificate immediately follows.
  /// </summary>
  internal static string NormalizePemBoundaries(string pem) {
    // Dropping CR first makes CRLF files split cleanly on LF.
    pem = pem.Replace("\r", "");
    // Only glued boundaries are split; for example "-----END CERTIFICATE----------BEGIN" gets a
    // newline between them.
    return Regex.Replace(pem, @"(-----END [^-]+-----)(?=-----BEGIN)", "$1\n", RegexOptions.CultureInvariant);
  }
}
