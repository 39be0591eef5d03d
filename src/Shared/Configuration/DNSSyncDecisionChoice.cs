/*
 * A sync decision: keep the database value, keep the provider value, or skip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(DNSSyncDecisionChoiceJsonConverter))]
public enum DNSSyncDecisionChoice
{
  KeepDb = 0,
  KeepProvider = 1,
  Skip = 2,
}
