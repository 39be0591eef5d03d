namespace AlreLio.Shared.Api.Terminal
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Api.Terminal.OpenCloudHostTerminalRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Api.Terminal.OpenCloudHostTerminalResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Api.Terminal.TerminalFrame))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Api.Terminal.TerminalSessionMode))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower)]
    public sealed partial class TerminalJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
