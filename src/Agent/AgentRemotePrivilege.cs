namespace AlreLio.Agent;

/// <summary>Builds root command wrappers for remote SSH install (sudo -n or su).</summary>
public sealed class AgentRemotePrivilege
{
    private readonly string? _rootPassword;

    public AgentRemotePrivilege(string? rootPassword)
    {
        _rootPassword = string.IsNullOrEmpty(rootPassword) ? null : rootPassword;
    }

    public bool UsesSu => _rootPassword is not null;

    public static string ShellSingleQuote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Returns a pair: display form (password redacted) and execute form (real password for su).
    /// Logs must only use the display form.
    /// </summary>
    public (string Display, string Execute) Elevate(string rootCommand)
    {
        if (string.IsNullOrWhiteSpace(rootCommand))
            throw new ArgumentException("root command is required.", nameof(rootCommand));

        if (_rootPassword is null)
        {
            var sudoCommand = $"sudo -n sh -c {ShellSingleQuote(rootCommand)}";
            return (sudoCommand, sudoCommand);
        }

        var quoted = ShellSingleQuote(rootCommand);
        var execute = $"printf '%s\\n' {ShellSingleQuote(_rootPassword)} | su - -c {quoted}";
        var display = $"printf '%s\\n' {ShellSingleQuote("[REDACTED]")} | su - -c {quoted}";
        return (display, execute);
    }
}
