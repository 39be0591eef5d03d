using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Keys;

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
