/*
 * A user identified by an id and a user name.
 */
namespace AlreLio.Models;

public class User
{
    public Guid Id { get; set; }
    public required string UserName { get; set; }
}
