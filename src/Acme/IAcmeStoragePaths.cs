namespace AlreLio.Acme;

/// <summary>Storage locations for ACME account keys and issued certificate material.</summary>
public interface IAcmeStoragePaths
{
    /// <summary>Root under which issued certificates are written.</summary>
    string GetResolvedStoragePath();

    /// <summary>Directory holding the ACME account keys and metadata.</summary>
    string GetResolvedAcmeConfigDirectory();

    /// <summary>Config source named in error messages and logs.</summary>
    string ConfigPathForLogging { get; }
}
