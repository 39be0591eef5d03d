/*
 * Defines the custody contract for agent private keys and a file-based backend that creates RSA
 * keys and CSRs in software. That backend writes enrollment keys as PKCS#8 PEM to a path chosen by
 * the caller and hands client-supplied keys back inside the result. It rejects the reference-based
 * signer and server-key import by throwing. Results carry the CSR plus whichever of a PEM string
 * or a store reference the backend produced.
 */
using AlreLio.Shared.Persistence.Catalogue;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Keys;

public interface IAgentPrivateKeyStore : IDisposable
{
    AgentKeyCustodyKind StorageKind { get; }

    AgentKeyGenerationResult GenerateEnrollmentKey(string subjectDn, string keyOutputPath);

    AgentKeyGenerationResult GenerateClientSuppliedKey(string objectLabel, string primaryDnsName, IReadOnlyList<string> dnsNames, CertificateKeyAlgorithmKind algorithm, AlreLio.Shared.Certificate.ClientCsrSubjectOptions subject);

    RSA CreateRsaSigner(AgentPrivateKeyReference reference);

    /// <summary>
    /// Server-generated key: import PKCS#8 PEM into the agent store and return a durable reference.
    /// </summary>
    AgentPrivateKeyReference ImportServerGeneratedPrivateKey(string objectLabel, string privateKeyPem);

    /// <summary>
    /// Destroy key material identified by the agent object label (used on rotation cleanup).
    /// </summary>
    void DestroyPrivateKeyByLabel(string objectLabel);

    /// <summary>
    /// Validate configuration required for this backend (e.g. PKCS#11 module present).
    /// </summary>
    bool ValidateAvailable(out string error);
}

/// <summary>
/// Needs no external module, so ValidateAvailable always succeeds, and Dispose and
/// DestroyPrivateKeyByLabel have nothing to release.
/// </summary>
public sealed class FilePemPrivateKeyStore : IAgentPrivateKeyStore
{
    public AgentKeyCustodyKind StorageKind => AgentKeyCustodyKind.SoftwareSealed;

    public bool ValidateAvailable(out string error)
    {
        error = null;
        return true;
    }

    public AgentKeyGenerationResult GenerateEnrollmentKey(string subjectDn, string keyOutputPath)
    {
        if (string.IsNullOrWhiteSpace(subjectDn))
        {
            throw new ArgumentException("Subject DN is required.", nameof(subjectDn));
        }

        if (string.IsNullOrWhiteSpace(keyOutputPath))
        {
            throw new ArgumentException("Key output path is required.", nameof(keyOutputPath));
        }

        // The CSR is signed with the new key using SHA-256 and PKCS#1 v1.5 padding. The key object
        // is disposed on return, so the PEM written below is the only copy that remains.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            subjectDn,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        string csrPem = request.CreateSigningRequestPem();
        string privateKeyPem = rsa.ExportPkcs8PrivateKeyPem();

        // A bare file name yields an empty directory, so no directory is created and the file is
        // written relative to the current working directory.
        string directory = Path.GetDirectoryName(keyOutputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Overwrites any existing file at this path.
        File.WriteAllText(keyOutputPath, privateKeyPem);
        // Only the CSR is returned; PrivateKeyPem and Reference stay null because the key lives in
        // the file.
        return new AgentKeyGenerationResult(csrPem, null, null);
    }

    public AgentKeyGenerationResult GenerateClientSuppliedKey(
        string objectLabel,
        string primaryDnsName,
        IReadOnlyList<string> dnsNames,
        CertificateKeyAlgorithmKind algorithm,
        AlreLio.Shared.Certificate.ClientCsrSubjectOptions subject)
    {
        var (csrPem, privateKeyPem) = AlreLio.Shared.Certificate.TlsCsrGenerator.Generate(
            primaryDnsName,
            dnsNames,
            algorithm,
            subject);
        // Here the private key PEM goes back to the caller in the result instead of being written
        // to disk.
        return new AgentKeyGenerationResult(csrPem, privateKeyPem, null);
    }

    public RSA CreateRsaSigner(AgentPrivateKeyReference reference)
    {
        throw new InvalidOperationException("File PEM key store cannot load TPM key references.");
    }

    public AgentPrivateKeyReference ImportServerGeneratedPrivateKey(string objectLabel, string privateKeyPem)
    {
        throw new NotSupportedException("Server-generated key import requires KeyCustody tpm or software_sealed.");
    }

    public void DestroyPrivateKeyByLabel(string objectLabel)
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// In the file store Reference is always null, and PrivateKeyPem is set only by
/// GenerateClientSuppliedKey.
/// </summary>
public sealed record AgentKeyGenerationResult(
    string CsrPem,
    string PrivateKeyPem,
    AgentPrivateKeyReference Reference);
