/*
 * Registrar provider families; OpenSrs is the only member and, being zero, the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(RegistrarProviderTypeJsonConverter))]
public enum RegistrarProviderType
{
    OpenSrs = 0,
}
