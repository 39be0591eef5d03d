/*
 * Decides whether a string names a public, routable IPv4 address by parsing it and rejecting IPv6
 * and a fixed set of reserved IPv4 ranges. EnsurePublicRoutable throws when the check fails, while
 * the string overload of IsPublicRoutable returns false; both rely on the byte checks in the
 * IPAddress overload.
 */
using System.Net;
using System.Net.Sockets;

namespace AlreLio.Atlas.Ripe;

public static class RipeAtlasTargetIpv4Policy
{
    public static void EnsurePublicRoutable(string targetIpv4)
    {
        if (string.IsNullOrWhiteSpace(targetIpv4))
        {
            throw new ArgumentException("Target IPv4 is required.", nameof(targetIpv4));
        }

        // Text that does not parse and IPv6 addresses throw the same private-target exception as
        // reserved ranges, whereas a blank value throws ArgumentException.
        if (!IPAddress.TryParse(targetIpv4.Trim(), out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new RipeAtlasPrivateTargetNotAllowedException();
        }

        if (!IsPublicRoutable(address))
        {
            throw new RipeAtlasPrivateTargetNotAllowedException();
        }
    }

    public static bool IsPublicRoutable(string? targetIpv4)
    {
        if (string.IsNullOrWhiteSpace(targetIpv4))
        {
            return false;
        }

        return IPAddress.TryParse(targetIpv4.Trim(), out var address) && IsPublicRoutable(address);
    }

    internal static bool IsPublicRoutable(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
        {
            return false;
        }

        if (bytes[0] == 0)
        {
            return false;
        }

        if (bytes[0] == 10)
        {
            return false;
        }

        if (bytes[0] == 127)
        {
            return false;
        }

        if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
        {
            return false;
        }

        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return false;
        }

        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return false;
        }

        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return false;
        }

        if (bytes[0] >= 224 && bytes[0] <= 239)
        {
            return false;
        }

        if (bytes[0] == 255 && bytes[1] == 255 && bytes[2] == 255 && bytes[3] == 255)
        {
            return false;
        }

        return true;
    }
}
