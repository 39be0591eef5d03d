/*
 * Immutable lookup result giving a city, its country code, latitude and longitude.
 */
namespace AlreLio.Atlas.Services;

public sealed record AtlasResolvedLocation(string City, string CountryCode, double Latitude, double Longitude);
