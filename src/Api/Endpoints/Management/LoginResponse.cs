/*
 * Sealed positional record holding a login result: the token, user id, admin flag and permission
 * strings.
 */
namespace AlreLio.Api.Endpoints.Management
{
    /// <summary>
    /// Record equality compares the Permissions array by reference, not by its contents.
    /// </summary>
    public sealed record LoginResponse(
        string Token,
        string UserId,
        bool IsAdmin,
        string[] Permissions
    );
}
