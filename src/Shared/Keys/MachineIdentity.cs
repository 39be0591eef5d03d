/*
 * Supplies the two inputs for software-sealed key custody, a machine id and an install secret, and
 * can create new random secrets. The sources are checked in opposite orders: the machine id
 * prefers /etc/machine-id over its environment variable, while the install secret prefers its
 * environment variable over the file.
 */
using System.Security.Cryptography;

namespace AlreLio.Shared.Keys;

/// <summary>
/// Helpers for software_sealed rung-1 key custody (no TPM 2.0).
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// Reads /etc/machine-id, falling back to the ALRELIO_AGENT_MACHINE_ID environment variable.
    /// </summary>
    public static string ReadMachineId()
    {
        if (File.Exists("/etc/machine-id"))
        {
            // Trimmed so the trailing newline in the file does not change the id; a blank file
            // falls through to the environment variable.
            var id = File.ReadAllText("/etc/machine-id").Trim();
            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }
        }

        var env = Environment.GetEnvironmentVariable("ALRELIO_AGENT_MACHINE_ID");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        throw new InvalidOperationException("Could not read machine id from /etc/machine-id. Set ALRELIO_AGENT_MACHINE_ID for tests.");
    }

    /// <summary>
    /// Reads the 32-byte install secret file used as HKDF salt for software_sealed custody.
    /// </summary>
    public static byte[] ReadInstallSecret(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("install secret path is required.", nameof(path));
        }

        var envSecret = Environment.GetEnvironmentVariable("ALRELIO_AGENT_IDENTITY_SECRET");
        // A Base64 value here takes precedence over the file. The 32-byte minimum below is checked
        // only for file contents, and malformed Base64 throws FormatException.
        if (!string.IsNullOrWhiteSpace(envSecret))
        {
            return Convert.FromBase64String(envSecret.Trim());
        }

        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"Install secret not found at {path}.");
        }

        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 32)
        {
            throw new InvalidOperationException("Install secret must be at least 32 bytes.");
        }

        return bytes;
    }

    public static byte[] CreateInstallSecret(int sizeBytes = 32)
    {
        if (sizeBytes < 32)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        }

        // Cryptographic random bytes; the default of 32 matches the minimum that ReadInstallSecret
        // accepts.
        return RandomNumberGenerator.GetBytes(sizeBytes);
    }
}
