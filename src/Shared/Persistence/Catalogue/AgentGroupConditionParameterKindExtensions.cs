/*
 * Maps AgentGroupConditionParameterKind values to dotted storage strings and back. The two methods
 * are inverses for the four known kinds. Neither falls back to a default: an undefined enum value
 * raises ArgumentOutOfRangeException, and a blank or unrecognised string raises ArgumentException.
 * AllStorageValues exposes the four accepted strings.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public static class AgentGroupConditionParameterKindExtensions
{
    public static string ToStorageValue(this AgentGroupConditionParameterKind value)
        => value switch
        {
            AgentGroupConditionParameterKind.AgentName => "Agent.Name",
            AgentGroupConditionParameterKind.AgentHostname => "Agent.Hostname",
            AgentGroupConditionParameterKind.AgentOS => "Agent.OS",
            AgentGroupConditionParameterKind.AgentOSKernel => "Agent.OS.Kernel",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };

    public static AgentGroupConditionParameterKind FromStorageValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("parameter is required.", nameof(value));
        }

        // The match is trimmed but case-sensitive. " Agent.OS " maps to AgentOS, while "agent.os"
        // throws with the list of accepted values.
        return value.Trim() switch
        {
            "Agent.Name" => AgentGroupConditionParameterKind.AgentName,
            "Agent.Hostname" => AgentGroupConditionParameterKind.AgentHostname,
            "Agent.OS" => AgentGroupConditionParameterKind.AgentOS,
            "Agent.OS.Kernel" => AgentGroupConditionParameterKind.AgentOSKernel,
            _ => throw new ArgumentException("parameter must be one of: Agent.Name, Agent.Hostname, Agent.OS, Agent.OS.Kernel.", nameof(value)),
        };
    }

    /// <summary>
    /// The list is built by calling ToStorageValue, so its strings match the switch exactly, in the
    /// order Name, Hostname, OS, Kernel.
    /// </summary>
    public static IReadOnlyList<string> AllStorageValues { get; } =
    [
        AgentGroupConditionParameterKind.AgentName.ToStorageValue(),
        AgentGroupConditionParameterKind.AgentHostname.ToStorageValue(),
        AgentGroupConditionParameterKind.AgentOS.ToStorageValue(),
        AgentGroupConditionParameterKind.AgentOSKernel.ToStorageValue(),
    ];
}
