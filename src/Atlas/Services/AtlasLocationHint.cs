/*
 * Immutable value pairing a city, a country code and an IATA airport code.
 */
namespace AlreLio.Atlas.Services;

public sealed record AtlasLocationHint(string City, string CountryCode, string IataCode);
