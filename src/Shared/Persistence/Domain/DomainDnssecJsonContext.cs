namespace AlreLio.Shared.Persistence.Domain
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Persistence.Domain.DomainDnssecRefreshTaskPayload))]
    internal sealed partial class DomainDnssecJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
