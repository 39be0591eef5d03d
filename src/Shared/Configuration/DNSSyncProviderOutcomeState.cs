/*
 * Progress of pushing a sync outcome to the provider, from not pushed through pending to done or
 * failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(DNSSyncProviderOutcomeStateJsonConverter))]
public enum DNSSyncProviderOutcomeState
{
    NotPushed = 0,
    Pending = 1,
    Done = 2,
    Failed = 3,
}
