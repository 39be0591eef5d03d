/*
 * Checks an agent remote-install request body and turns it into the certificate service's request.
 * It throws ArgumentException when the host or username is blank, or when the auth kind or release
 * channel is not recognised.
 */
using System;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Maps API request DTOs to <see cref="AgentRemoteInstallRequest"/> for the certificate service.</summary>
internal static class AgentInstallRequestMapper
{
    public static AgentRemoteInstallRequest ToServiceRequest(AgentRemoteInstallRequestDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Host))
        {
            throw new ArgumentException("host is required.");
        }

        if (string.IsNullOrWhiteSpace(dto.Username))
        {
            throw new ArgumentException("username is required.");
        }

        // Matching ignores case and surrounding spaces, so " Private_Key " becomes PrivateKey.
        var authKind = dto.AuthKind.Trim().ToLowerInvariant() switch
        {
            "password" => AgentRemoteInstallAuthKind.Password,
            "private_key" => AgentRemoteInstallAuthKind.PrivateKey,
            _ => throw new ArgumentException("auth_kind must be password or private_key.")
        };

        // A missing or blank channel falls back to Stable.
        var releaseChannel = (dto.ReleaseChannel ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "stable" => AgentAptReleaseChannel.Stable,
            "testing" => AgentAptReleaseChannel.Testing,
            _ => throw new ArgumentException("release_channel must be stable or testing.")
        };

        // A missing port, or one outside 1–65535 such as 0 or 70000, becomes 22. An empty root
        // password becomes null, and password and key fields are passed on without trimming.
        return new AgentRemoteInstallRequest
        {
            Host = dto.Host.Trim(),
            Port = dto.Port is > 0 and <= 65535 ? dto.Port!.Value : 22,
            Username = dto.Username.Trim(),
            AuthKind = authKind,
            ReleaseChannel = releaseChannel,
            Password = dto.Password,
            PrivateKeyPem = dto.PrivateKeyPem,
            PrivateKeyPassphrase = dto.PrivateKeyPassphrase,
            RootPassword = string.IsNullOrEmpty(dto.RootPassword) ? null : dto.RootPassword
        };
    }
}
