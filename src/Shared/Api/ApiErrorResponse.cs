namespace AlreLio.Shared.Api;

/// <summary>Canonical JSON body for AlreLio.Api management errors.</summary>
public sealed record ApiErrorResponse(string Error);
