/*
 * Starts a fresh host with the master key variable either unset or holding a 16-byte key. It
 * checks that startup fails with the matching message.
 */
using System.Security.Cryptography;

namespace AlreLio.Tests.Host;

/// <summary>Changes the process-wide master key variable, so it runs alone.</summary>
[CollectionDefinition(nameof(MasterKeyStartTests), DisableParallelization = true)]
public sealed class MasterKeyStartCollection;

[Collection(nameof(MasterKeyStartTests))]
public sealed class MasterKeyStartTests
{
    private const string Variable = "KMC_MASTER_KEY_BASE64";

    [Theory]
    [InlineData(null, "KMC master key is not available. Set KMC_MASTER_KEY_BASE64 (standard base64 for a 32-byte key).")]
    [InlineData(16, "KMC_MASTER_KEY_BASE64 must decode to exactly 32 bytes.")]
    public async Task The_start_refuses_to_run_without_a_valid_master_key(int? keyLength, string error)
    {
        await using var factory = new AlreLioHostFactory();
        var saved = Environment.GetEnvironmentVariable(Variable);
        // A null length removes the variable, and 16 sets a random key of the wrong size. The
        // saved value is restored in finally so later tests still see it.
        Environment.SetEnvironmentVariable(Variable, keyLength is { } n ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(n)) : null);
        try
        {
            // CreateClient starts the host, so the key error surfaces here, possibly wrapped.
            // GetBaseException reaches the start's own message.
            var refused = Assert.ThrowsAny<Exception>(() => factory.CreateClient());

            Assert.Equal(error, refused.GetBaseException().Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, saved);
        }
    }
}
