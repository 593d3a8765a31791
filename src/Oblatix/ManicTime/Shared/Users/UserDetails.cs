/*
 * A user's username and optional name, with an optional e-mail set through an initializer.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record UserDetails(string Username, string? Name)
{
    public string? Email { get; init; }
}
