/*
 * Creates an ASP.NET Core route group whose prefix comes from AlreLioApiRoutes.Route, so a blank
 * suffix throws ArgumentException while mapping.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace AlreLio.Shared.Api;

public static class AlreLioApiRoutingExtensions
{
    /// <summary>Maps a route group under <see cref="AlreLioApiRoutes.Prefix"/>.</summary>
    public static RouteGroupBuilder MapAlreLioApiGroup(this WebApplication app, string suffix)
        => app.MapGroup(AlreLioApiRoutes.Route(suffix));
}
