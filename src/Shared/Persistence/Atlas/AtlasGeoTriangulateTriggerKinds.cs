namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Trigger kinds for <c>POST /api/atlas/triangulation/trigger</c>.</summary>
public static class AtlasGeoTriangulateTriggerKinds
{
    /// <summary>Scheduled cycle — subject to the plan's 30-day reluctance window.</summary>
    public const string Scheduled = "scheduled";

    /// <summary>Operator-triggered — overrides the reluctance window.</summary>
    public const string Operator = "operator";

    /// <summary>Operator-triggered confirm-destructive archive-and-restart.</summary>
    public const string Reset = "reset";

    /// <summary>Service-startup system-fired snapshot — required by the 180-day archive-confirmation gate.</summary>
    public const string Startup = "startup";

    /// <summary>System-fired sanity-check (e.g. RTT-plausibility-cap drift branch) — bypasses
    /// rate limiting; cheap enough that operator-spamming risk is low vs. the diagnostic value
    /// of seeing what the system thinks after a state change.</summary>
    public const string Sanity = "sanity";
}
