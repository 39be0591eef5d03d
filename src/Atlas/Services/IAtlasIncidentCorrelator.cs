namespace AlreLio.Atlas.Services;

/// <summary>
/// Classifies open incidents and may raise alerts for them.
/// </summary>
public interface IAtlasIncidentCorrelator
{
    /// <summary>
    /// Classifies open Atlas incidents into <see cref="AlreLio.Shared.Persistence.Atlas.AtlasIncidentClassificationKind" />
    /// values and optionally promotes qualifying classifications to PortalAlerter alerts.
    /// </summary>
    Task ReconcileOpenIncidentsAsync(CancellationToken cancellationToken = default);

    /// <summary>Legacy sync adapter over <see cref="ReconcileOpenIncidentsAsync" />.</summary>
    void ReconcileOpenIncidents(CancellationToken cancellationToken = default);
}
