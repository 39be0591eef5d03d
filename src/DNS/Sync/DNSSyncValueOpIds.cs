using System.Security.Cryptography;
using System.Text;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.DNS.Sync;

/// <summary>
/// Clave estable de correlación de una operación de saneamiento. Depende solo del valor,
/// nunca del ciclo ni del apply, para que una operación nunca sea re-encolada ni aparezca duplicada.
/// </summary>
public static class DNSSyncValueOpIds
{
    /// <summary>
    /// Same inputs always give the same Guid, across processes and runs.
    /// </summary>
    public static Guid Compute(
        Guid providerId,
        string rrsetNameKey,
        string rrsetTypeUpper,
        string kind,
        string content)
    {
        // Fields are joined with newlines, so "a" + "b\nc" and "a\nb" + "c" produce the same key;
        // the inputs are expected to contain no newlines.
        var raw = $"{providerId:N}\n{rrsetNameKey}\n{rrsetTypeUpper}\n{kind}\n{content}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        Span<byte> span = stackalloc byte[16];
        // The first 16 bytes of the SHA-256 digest become the Guid bytes as is; no version bits
        // are set.
        hash.AsSpan(0, 16).CopyTo(span);
        return new Guid(span);
    }
}
