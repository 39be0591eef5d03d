/*
 * Checks and evaluates the regex conditions of dynamic agent groups. ValidateConditions runs every
 * condition through the same parameter lookup and regex compilation used later. Callers pair each
 * condition with a Regex from CompileRegex and pass the pairs to Matches, which maps each
 * condition to one of the agent's fields and combines the results by mode.
 */
using System.Text.RegularExpressions;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

internal static class AgentGroupRuleEvaluator
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    public static void ValidateConditions(IReadOnlyList<AgentGroupConditionInput> conditions)
    {
        if (conditions is null || conditions.Count == 0)
            throw new ArgumentException("At least one condition is required for a dynamic group.");

        foreach (var condition in conditions)
        {
            // The parsed kind and the compiled regex are thrown away; these calls are made only
            // for the exceptions they may raise.
            _ = AgentGroupConditionParameterKindExtensions.FromStorageValue(condition.Parameter);
            _ = CompileRegex(condition.Regex);
        }
    }

    public static Regex CompileRegex(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            throw new ArgumentException("regex is required.");

        try
        {
            // The pattern is trimmed first, so " ^web " compiles as "^web"; the non-backtracking
            // engine keeps match time linear in input length.
            return new Regex(
                pattern.Trim(),
                RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
                RegexTimeout);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // Parse errors, and constructs the non-backtracking engine does not support (such as
            // backreferences or lookarounds), are rewrapped with a fixed message; the original
            // error stays available as the inner exception.
            throw new ArgumentException("regex is not valid.", ex);
        }
    }

    public static bool Matches(
        AgentGroupConditionMode mode,
        IReadOnlyList<(AgentGroupConditionInput Input, Regex Regex)> conditions,
        string agentName,
        string? hostname,
        string? os,
        string? osKernel)
    {
        // Without this guard an empty list in And mode would match every agent, since All over no
        // items is true.
        if (conditions.Count == 0)
            return false;

        static bool MatchOne(
            AgentGroupConditionInput input,
            Regex regex,
            string agentName,
            string? hostname,
            string? os,
            string? osKernel)
        {
            var value = ResolveParameterValue(input.Parameter, agentName, hostname, os, osKernel);
            return regex.IsMatch(value);
        }

        // Any mode other than And takes the Any branch, so one matching condition is enough; And
        // needs all of them to match.
        return mode != AgentGroupConditionMode.And
            ? conditions.Any(c => MatchOne(c.Input, c.Regex, agentName, hostname, os, osKernel))
            : conditions.All(c => MatchOne(c.Input, c.Regex, agentName, hostname, os, osKernel));
    }

    private static string ResolveParameterValue(
        string parameter,
        string agentName,
        string? hostname,
        string? os,
        string? osKernel)
    {
        var kind = AgentGroupConditionParameterKindExtensions.FromStorageValue(parameter);
        // Null fields become an empty string, so a pattern such as ^$ matches an agent whose
        // hostname is null; a kind outside the four listed also yields an empty string.
        return kind switch
        {
            AgentGroupConditionParameterKind.AgentName => agentName,
            AgentGroupConditionParameterKind.AgentHostname => hostname ?? string.Empty,
            AgentGroupConditionParameterKind.AgentOS => os ?? string.Empty,
            AgentGroupConditionParameterKind.AgentOSKernel => osKernel ?? string.Empty,
            _ => string.Empty
        };
    }
}
