using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Acme;

/// <summary>Source-generated JSON metadata for the DNS-01 hook callback body.</summary>
[JsonSerializable(typeof(AcmeDNS01HookRequest))]
internal sealed partial class AcmeDNS01HookRequestJsonContext : JsonSerializerContext;
