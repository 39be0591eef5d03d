namespace AlreLio.Data.Persistence.Dns;

/// <summary>Well-known <see cref="AlreLio.Protocol.Responses.SecretRequest.SecretType"/> values resolved by the alrelio.</summary>
public static class KnownSecretTypes
{
    /// <summary>Secret refId of the Platform CA signing key (encrypted in <c>secrets</c> at ensure time).</summary>
    public const string PlatformCaKey = "platform-ca-key";

    /// <summary>Secret refId of the Agent Identity CA signing key — the key that signs agent leaves. Key custody lives here, outside the local PKI state machine.</summary>
    public const string AgentIdentityCaKey = "agent-identity-ca-key";
    /// <summary>
    /// Secret type names are matched as exact strings against stored secret requests, so changing
    /// one breaks lookup of existing secrets.
    /// </summary>
    public const string TlsPrivateKey = "tls-private-key";
    /// <summary>
    /// Kept as a separate type from the TLS private key so the CSR and the key are resolved as
    /// distinct secrets.
    /// </summary>
    public const string TlsCsr = "tls-csr";
    /// <summary>
    /// DNS provider and registrar provider credentials are separate types, so one provider cannot
    /// resolve the other's credential.
    /// </summary>
    public const string DNSProviderCredential = "dns-provider-credential";
    public const string RegistrarProviderCredential = "registrar-provider-credential";
    /// <summary>Management <c>X-CP-Admin-Token</c> for <c>POST .../attach</c> — resolved by the hub operator, not stored in CP's <c>secrets</c> table.</summary>
    public const string ManagementAdminToken = "management-admin-token";

    /// <summary>AlreLio fleet license attach handshake token — pushed from the hub portal, not from CP's own secrets table.</summary>
    public const string HubLicenseAttachToken = "hub-license-attach-token";

    /// <summary>AlreLio license-relationships credential issued by the hub portal.</summary>
    public const string HubCredential = "hub-credential";

    /// <summary>Latest AlreLio entitlement assertion minted by the Hub from AlreLio telemetry state.</summary>
    public const string HubLicenseAssertion = "hub-license-assertion";
}
