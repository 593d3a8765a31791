using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// User service.
/// </summary>
public partial class UserService : IUserService
{
    /// <summary>
    /// Creates a new instance of the user source.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="displayName">Optional display name (can be null).</param>
    /// <param name="password">Optional password (can be null).</param>
    /// <param name="token">Optional token (can be null).</param>
    /// <param name="cookieSecret">Optional cookie secret (can be null).</param>
    /// <param name="lockSecret">Optional lock secret (can be null).</param>
    /// <param name="passwordResetSecret">Optional password reset secret (can be null).</param>
    /// <returns>A new instance of the user source.</returns>
    public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null,
        string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
    {
        // All seven arguments are strings passed by position, so a reordering here or in the
        // ManicTimeUser constructor still compiles but silently swaps values, such as a secret
        // landing in the display name. Nulls are forwarded unchanged, and each call returns a
        // separate instance.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }
}
