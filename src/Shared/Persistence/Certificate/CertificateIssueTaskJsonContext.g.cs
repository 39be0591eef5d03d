namespace AlreLio.Shared.Persistence.Certificate
{
    /// <summary>
    /// Source-generated JSON serializer context for certificate-issuance task payloads.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateIssueTaskPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateIssueTaskResultPayload))]
    public sealed partial class CertificateIssueTaskJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
