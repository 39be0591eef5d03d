/*
 * Describes, saves and loads a small JSON record that points at a private key in a PKCS#11 token
 * instead of holding the key bytes. The reference class builds PKCS#11 URIs from its labels or
 * from an explicit URI, and it tells a .keyref path apart from a PEM private key file. The static
 * file helper serialises the record through a JSON source-generation context. Read checks the
 * version and the object label before returning, and TryRead turns read, parse and validation
 * failures into an error message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Keys
{
    /// <summary>
    /// On-disk pointer to a TPM-backed private key (no PEM bytes). Saved as <c>.keyref</c> on the agent host.
    /// </summary>
    public sealed class AgentPrivateKeyReference
    {
        /// <summary>
        /// Read rejects any file whose version differs from this value. A file with no version
        /// field keeps the initializer value and passes.
        /// </summary>
        public const int CurrentVersion = 1;

        public int Version { get; init; } = CurrentVersion;

        public AgentKeyCustodyKind Storage { get; init; } = AgentKeyCustodyKind.Tpm;

        /// <summary>Optional full PKCS#11 URI (token, object, slot).</summary>
        public string Pkcs11Uri { get; init; } = "";

        public string TokenLabel { get; init; } = "";

        public string ObjectLabel { get; init; } = "";

        public string Algorithm { get; init; } = "rsa_2048";

        public bool IsIdentityKey { get; init; }

        public string BuildPkcs11Uri()
        {
            // A non-blank explicit URI is returned as is. Otherwise a URI is composed: TokenLabel
            // "alrelio-agent" and ObjectLabel "id" give
            // "pkcs11:token=alrelio-agent;object=id;type=private".
            if (!string.IsNullOrWhiteSpace(Pkcs11Uri))
            {
                return Pkcs11Uri;
            }

            return $"pkcs11:token={TokenLabel};object={ObjectLabel};type=private";
        }

        /// <summary>URI for OpenSSL pkcs11-provider, without handle and public hints.</summary>
        public string BuildOpenSslPkcs11Uri()
        {
            // When both labels are present, the explicit URI is ignored entirely, so any extra
            // attributes in it are dropped.
            if (!string.IsNullOrWhiteSpace(TokenLabel) && !string.IsNullOrWhiteSpace(ObjectLabel))
            {
                return $"pkcs11:token={TokenLabel};object={ObjectLabel};type=private";
            }

            // Otherwise the URI is split on ';' and the handle= and public= segments are removed
            // without regard to case. For example, "pkcs11:token=t;object=o;handle=5;public=x"
            // becomes "pkcs11:token=t;object=o".
            var parts = BuildPkcs11Uri().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var filtered = parts.Where(part =>
                !part.StartsWith("handle=", StringComparison.OrdinalIgnoreCase) &&
                !part.StartsWith("public=", StringComparison.OrdinalIgnoreCase));
            return string.Join(';', filtered);
        }

        public static bool IsKeyReferencePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return path.EndsWith(".keyref", StringComparison.OrdinalIgnoreCase);
        }

        public static bool LooksLikePemPrivateKeyFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            // Reference files are excluded by their extension before any content is read.
            if (IsKeyReferencePath(path))
            {
                return false;
            }

            try
            {
                // Only the first line is inspected, so a PEM block with other text before it is
                // not recognised. An IOException while reading counts as not a key file.
                var firstLine = File.ReadLines(path).FirstOrDefault() ?? "";
                return firstLine.Contains("BEGIN PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
                    || firstLine.Contains("BEGIN RSA PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
                    || firstLine.Contains("BEGIN EC PRIVATE KEY", StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public static class AgentPrivateKeyReferenceFile
    {
        public static AgentPrivateKeyReference Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path is required.", nameof(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"Key reference file not found: {path}", path);
            }

            var json = File.ReadAllText(path);
            var reference = JsonSerializer.Deserialize(json, AgentPrivateKeyReferenceJsonContext.Default.AgentPrivateKeyReference);
            // A JSON literal null deserialises to null, which is reported here as an empty file.
            if (reference is null)
            {
                throw new InvalidOperationException($"Key reference file is empty: {path}");
            }

            if (reference.Version != AgentPrivateKeyReference.CurrentVersion)
            {
                throw new InvalidOperationException($"Unsupported key reference version in {path}.");
            }

            // Write does not check this field, so a reference saved with a blank object label is
            // written but rejected here when read.
            if (string.IsNullOrWhiteSpace(reference.ObjectLabel))
            {
                throw new InvalidOperationException($"Key reference file missing object label: {path}.");
            }

            return reference;
        }

        public static void Write(string path, AgentPrivateKeyReference reference)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path is required.", nameof(path));
            }

            ArgumentNullException.ThrowIfNull(reference);

            var directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so no directory is created.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(reference, AgentPrivateKeyReferenceJsonContext.Default.AgentPrivateKeyReference);
            // Trailing whitespace is trimmed and exactly one newline is appended.
            File.WriteAllText(path, json.TrimEnd() + "\n");
        }

        public static bool TryRead(string path, out AgentPrivateKeyReference? reference, out string? error)
        {
            reference = null;
            error = null;
            try
            {
                reference = Read(path);
                return true;
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException)
            {
                error = exception.Message;
                return false;
            }
        }
    }
}
