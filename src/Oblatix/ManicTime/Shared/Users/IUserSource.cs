namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// An account that a user signs in with, identified by its type and key.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
