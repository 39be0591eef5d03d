/*
 * Declares two immutable records, one for a hop IP and one for a POP's agent and public IPv4
 * egress address, each with latitude, longitude, country code and an optional radius in
 * kilometres.
 */
namespace AlreLio.Atlas.Services;

using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal sealed record HopIncrementalRefinementTarget(
    Guid Id,
    string HopIp,
    double Latitude,
    double Longitude,
    string CountryCode,
    double? GeoRadiusKm);

internal sealed record PopIncrementalRefinementTarget(
    Guid PopId,
    Guid AgentId,
    string PublicEgressIpv4,
    double Latitude,
    double Longitude,
    string CountryCode,
    double? GeoRadiusKm);
