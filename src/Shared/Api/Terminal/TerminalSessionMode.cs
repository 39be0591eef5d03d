/*
 * Byte-backed terminal session kinds with a custom JSON converter; zero, the default value, names
 * neither member.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Terminal;

[JsonConverter(typeof(TerminalSessionModeJsonConverter))]
public enum TerminalSessionMode : byte
{
  Interactive = 1,
  Exec = 2,
}
