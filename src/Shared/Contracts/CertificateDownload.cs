/*
 * Turns the tokens of a Download directive into an ordered list of certificate store keys and
 * output file names, without duplicates. It rejects unknown tokens and rejects directives that
 * name nothing usable.
 */
namespace AlreLio.Shared.Contracts;

/// <summary>Expands API Download= tokens to cert store key and output filename.</summary>
public static class CertificateDownload {
  /// <summary>
  /// The lookup is case-insensitive. Aliases share entries: "key" reads the privkey store entry,
  /// and "pem-bundle" writes concat.pem.
  /// </summary>
  private static readonly Dictionary<string, (string Key, string FileName)> Map =
    new(StringComparer.OrdinalIgnoreCase) {
      ["fullchain"] = ("fullchain", "fullchain.pem"),
      ["cert"] = ("cert", "cert.pem"),
      ["privkey"] = ("privkey", "privkey.pem"),
      ["key"] = ("privkey", "privkey.pem"),
      ["chain"] = ("chain", "chain.pem"),
      ["concat"] = ("concat", "concat.pem"),
      ["pem-bundle"] = ("pem-bundle", "concat.pem")
    };

  public static List<(string Key, string FileName)> Expand(IReadOnlyList<string> tokens) {
    if (tokens == null || tokens.Count == 0) {
      throw new FormatException("Download directive is required: specify at least one type.");
    }

    List<(string Key, string FileName)> result = [];
    HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
    foreach (string? raw in tokens) {
      // Whitespace around tokens is ignored, and tokens that are empty after trimming are skipped
      // rather than rejected.
      string t = raw.Trim();
      if (string.IsNullOrEmpty(t)) {
        continue;
      }

      if (!Map.TryGetValue(t, out (string Key, string FileName) item)) {
        throw new FormatException($"Invalid Download token: '{raw}'. Allowed: {string.Join(", ", Map.Keys.Order(StringComparer.OrdinalIgnoreCase))}.");
      }

      // Duplicates are detected by file name, not by token, and the first occurrence keeps its
      // place. For example, ["cert", "key", "privkey"] yields (cert, cert.pem) and (privkey,
      // privkey.pem).
      if (!seen.Add(item.FileName)) {
        continue;
      }

      result.Add(item);
    }

    // Reached only when every token was blank, for example [" ", ""]. Unknown tokens have already
    // thrown above.
    if (result.Count == 0) {
      throw new FormatException("Download directive is required: specify at least one valid type.");
    }

    return result;
  }
}
