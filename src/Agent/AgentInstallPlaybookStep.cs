namespace AlreLio.Agent;

/// <summary>
/// One copy-pasteable step parsed from <c>InstallPlaybooks/&lt;id&gt;.script</c>.
/// </summary>
/// <param name="Label">Short title of the step (for example <c>Install CA certificate</c>).</param>
/// <param name="RootCommand">Plain shell command body for users already running as <c>root</c>.</param>
public sealed record AgentInstallPlaybookStep(string Label, string RootCommand);
