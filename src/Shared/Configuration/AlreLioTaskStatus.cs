/*
 * Task lifecycle states, serialised by a custom JSON converter; Pending is zero and therefore the
 * default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(AlreLioTaskStatusJsonConverter))]
public enum AlreLioTaskStatus
{
    Pending,
    Draft,
    Running,
    Completed,
    Failed,
    RolledBack
}
