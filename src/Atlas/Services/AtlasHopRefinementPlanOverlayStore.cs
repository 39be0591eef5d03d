/*
 * Keeps an in-memory map from trimmed hop IP to a UTC expiry time. SetActiveHops replaces the
 * whole set, while RegisterActiveHops adds or refreshes entries. IsActiveHop and ListForAgent
 * count an entry only while its expiry is still in the future, so expired entries stay in the map
 * but are ignored.
 */
using System.Collections.Concurrent;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

// Ephemeral plan overlay of hop_refinement targets. Active hops expire after six hours
// and are listed as measurement plan entries for the agents they are assigned to.
public sealed class AtlasHopRefinementPlanOverlayStore
{
    /// <summary>
    /// Keys use ordinal comparison, so a lookup with an untrimmed or differently cased string will
    /// not match a registered hop.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _hopExpiry = new(StringComparer.Ordinal);

    public void SetActiveHops(IReadOnlyList<string> hopIps)
    {
        // Clearing and re-registering are two separate steps, so a concurrent reader may briefly
        // see no active hops.
        _hopExpiry.Clear();
        RegisterActiveHops(hopIps);
    }

    public void RegisterActiveHops(IReadOnlyList<string> hopIps)
    {
        // Every hop in one call gets the same deadline, and registering an existing hop again
        // pushes its deadline forward.
        var expiry = DateTime.UtcNow.AddHours(6);
        foreach (var hop in hopIps)
        {
            if (!string.IsNullOrWhiteSpace(hop))
            {
                _hopExpiry[hop.Trim()] = expiry;
            }
        }
    }

    public bool IsActiveHop(string hopIp)
    {
        return _hopExpiry.TryGetValue(hopIp, out var expiry) && expiry > DateTime.UtcNow;
    }

    public void DeactivateHop(string hopIp)
    {
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            return;
        }

        _hopExpiry.TryRemove(hopIp.Trim(), out _);
    }

    public IReadOnlyList<AtlasMeasurementPlanEntry> ListForAgent(
        Guid agentId,
        IReadOnlySet<string> assignedHops)
    {
        // Reading the clock once means every assigned hop is judged against the same instant.
        var now = DateTime.UtcNow;
        return assignedHops
            .Where(hop => _hopExpiry.TryGetValue(hop, out var expiry) && expiry > now)
            .Select(hop => new AtlasMeasurementPlanEntry
            {
                TestKey = AtlasRttTriangulationAdapters.BuildHopRefinementTestKey(hop),
                ProtocolKind = AtlasProtocolKind.Tcp,
                IpVersionKind = AtlasIpVersionKind.Ipv4,
                TargetHost = hop,
                IntervalSeconds = 60,
                SectionKind = "hop_refinement",
            })
            .ToList();
    }
}
