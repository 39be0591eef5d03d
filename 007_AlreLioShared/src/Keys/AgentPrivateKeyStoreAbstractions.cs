using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Keys;

/// <summary>
/// Custody backend for agent private keys; the kind selects the material files.
/// </summary>
public interface IAgentPrivateKeyStore : IDisposable
{
  AgentKeyCustodyKind StorageKind { get; }

  /// <summary>
  /// Returns false and sets error when the backend cannot be used.
  /// </summary>
  bool ValidateAvailable(out string error);

  AgentKeyGenerationResult GenerateEnrollmentKey(string subjectDn, string keyOutputPath);

  AgentKeyGenerationResult GenerateClientSuppliedKey(string objectLabel, string primaryDnsName, IReadOnlyList<string> dnsNames,
    CertificateKeyAlgorithmKind algorithm, ClientCsrSubjectOptions? subject);

  /// <summary>
  /// Signs with the referenced key without returning key matter.
  /// </summary>
  RSA CreateRsaSigner(AgentPrivateKeyReference reference);

  AgentPrivateKeyReference ImportServerGeneratedPrivateKey(string objectLabel, string privateKeyPem);

  /// <summary>
  /// Removes key matter for a label created by generate or import.
  /// </summary>
  void DestroyPrivateKeyByLabel(string objectLabel);
}

public enum AgentKeyCustodyKind
{
  /// <summary>
  /// Runtime-snapshot sealing; key matter exists in sealed form after <c>SealForStorage</c>.
  /// </summary>
  SoftwareSealed,

  /// <summary>
  /// TPM-wrapped ECC key blob on disk (posture equivalent to PKCS#11 / TPM-backed custody).
  /// </summary>
  TpmWrappedDisk,

  /// <summary>Interim direct custody key references rejected at new writes — reserved for path-schema evolution only.</summary>
  Tpm,
}

/// <summary>
/// File names for each custody kind; renaming them orphans existing keys.
/// </summary>
public static class AgentKeyCustodyMaterialNames
{
  public const string SoftwareSealedFileName = "privkey.sealed.enc";

  public const string TpmWrappedEncFileName = "privkey.tpmwrap.enc";

  public const string TpmWrappedMetaFileName = "privkey.tpmwrap.json";

  public const string TpmKeyRefFileName = "privkey.keyref";
}
