/*
 * Seals and opens secrets with the key management core registered in the shared host, and checks
 * its audit log. A sealed blob carries a key reference made from the tenant and object id, a
 * 12-byte nonce and a 16-byte tag. It opens back to the plaintext, and sealing again gives a fresh
 * nonce. Changing any one field makes Decrypt throw and adds a Failed audit row.
 */
using System.Security.Cryptography;
using System.Text;
using AlreLio.Data;
using AlreLio.Kmc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Kmc;

/// <summary>Secrets sealed and opened through the key management core the start registers.</summary>
public sealed class KeyManagementCoreTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    private IKeyManagementCore Core => factory.Services.GetRequiredService<IKeyManagementCore>();

    /// <summary>
    /// Lists the AuthorizationResult of each audit row for one key reference and operation. Object
    /// ids are fresh Guids, so only this test's rows match.
    /// </summary>
    private async Task<List<string>> AuditResultsAsync(string targetObject, string operation)
    {
        await using var db = await factory.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync();
        return await db.KmcAuditLogs
            .Where(a => a.TargetObject == targetObject && a.Operation == operation)
            .Select(a => a.AuthorizationResult)
            .ToListAsync();
    }

    [Fact]
    public async Task A_secret_is_sealed_read_back_and_audited()
    {
        var objectId = Guid.NewGuid().ToString("N");
        var secret = Encoding.UTF8.GetBytes("tsig-key-material");

        var blob = Core.Encrypt("tenant-a", "dns_provider.tsig", objectId, secret);

        Assert.Equal($"tenant-a:key-{objectId}", blob.KeyReference);
        Assert.Equal(KeyManagementCore.AlgorithmVersion, blob.Version);
        Assert.Equal((12, 16), (blob.Nonce.Length, blob.Tag.Length));
        Assert.NotEqual(secret, blob.Ciphertext);
        Assert.Equal(secret, Core.Decrypt(blob));
        // Sealing the same input again must use a new nonce, and it writes the second Encrypt
        // audit row counted below.
        Assert.NotEqual(blob.Nonce, Core.Encrypt("tenant-a", "dns_provider.tsig", objectId, secret).Nonce);
        Assert.Equal(["Allowed"], await AuditResultsAsync(blob.KeyReference, "Decrypt"));
        Assert.Equal(["Allowed", "Allowed"], await AuditResultsAsync(blob.KeyReference, "Encrypt"));
    }

    [Theory]
    [InlineData("ciphertext")]
    [InlineData("tag")]
    [InlineData("nonce")]
    [InlineData("relabelled to another tenant")]
    [InlineData("another tenant's key reference")]
    [InlineData("other secret type")]
    [InlineData("version")]
    public async Task A_tampered_blob_does_not_open(string tamper)
    {
        var objectId = Guid.NewGuid().ToString("N");
        var blob = Core.Encrypt("tenant-a", "registrar.password", objectId, Encoding.UTF8.GetBytes("hunter2"));
        // Flips the lowest bit of the first byte in a copy, so the original blob stays intact for
        // the other fields.
        byte[] Flip(byte[] b) { var c = (byte[])b.Clone(); c[0] ^= 1; return c; }

        var forged = new EncryptedBlob
        {
            TenantId = tamper == "relabelled to another tenant" ? "tenant-b" : blob.TenantId,
            SecretType = tamper == "other secret type" ? "platform_ca.key" : blob.SecretType,
            KeyReference = tamper.Contains("another tenant") ? $"tenant-b:key-{objectId}" : blob.KeyReference,
            Version = tamper == "version" ? (byte)2 : blob.Version,
            Nonce = tamper == "nonce" ? Flip(blob.Nonce) : blob.Nonce,
            // The relabelled blob carries the associated data its new envelope fields give.
            Aad = tamper == "relabelled to another tenant"
                ? Encoding.UTF8.GetBytes($"kmc/v1/tenant-b/registrar.password/tenant-b:key-{objectId}")
                : blob.Aad,
            Ciphertext = tamper == "ciphertext" ? Flip(blob.Ciphertext) : blob.Ciphertext,
            Tag = tamper == "tag" ? Flip(blob.Tag) : blob.Tag,
        };

        // Depending on the field changed, opening fails with a CryptographicException or a
        // FormatException. The audit row is filed under the forged key reference.
        var error = Record.Exception(() => Core.Decrypt(forged));
        Assert.True(error is CryptographicException or FormatException, error?.ToString());
        Assert.Equal(["Failed"], await AuditResultsAsync(forged.KeyReference, "Decrypt"));
    }
}
