namespace AlreLio.Shared.Configuration;

/// <summary>
/// Agent-related timing configuration, read from the <c>&lt;Agents&gt;</c> section of alrelio.conf.
/// </summary>
public sealed class AgentsConfig
{
    /// <summary>
    /// How many minutes since the last heartbeat before an agent is shown as "Not Running" in the UI.
    /// </summary>
    public int RunningThresholdMinutes { get; set; } = 5;

    /// <summary>
    /// Validity period for certificates issued during agent enrollment (days).
    /// Must be between 7 and 30.
    /// </summary>
    public int AgentIdentityCertificateValidityDays { get; set; } = 30;

    /// <summary>
    /// Throws when <see cref="RunningThresholdMinutes"/> is not positive or
    /// <see cref="AgentIdentityCertificateValidityDays"/> is outside 7 to 30.
    /// Call when the host process loads configuration.
    /// </summary>
    public void RequireForHost()
    {
        // Zero or negative would mark every agent as not running at once, so only positive values
        // pass.
        if (RunningThresholdMinutes <= 0)
        {
            throw new InvalidOperationException(
                "<Agents> RunningThresholdMinutes is required and must be a positive integer. Add e.g. \"RunningThresholdMinutes 5\" under <Agents> in alrelio.conf.");
        }

        // Both bounds are inclusive: 7 and 30 pass, 6 and 31 throw.
        if (AgentIdentityCertificateValidityDays < 7 || AgentIdentityCertificateValidityDays > 30)
        {
            throw new InvalidOperationException(
                "<Agents> AgentIdentityCertificateValidityDays must be between 7 and 30.");
        }
    }
}
