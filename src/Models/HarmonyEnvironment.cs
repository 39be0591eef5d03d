/*
 * An environment record with an identifier, a name and a nickname.
 */
namespace AlreLio.Models;

public class HarmonyEnvironment
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required string NickName { get; set; }
}
