using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Represents a service for managing users.
/// </summary>
public partial class UserService : IUserService
{
    /// <summary>
    /// Gets users operations and their accessibility, based on current user capabilities.
    /// </summary>
    /// <param name="currentUserId">The current user identifier.</param>
    /// <param name="users">The users.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var usersOperationBuilder = new UsersAllowedOperationsBuilder([ new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId, await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)) ]);
        return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.GetAllowedOperations(a));
    }

    /// <summary>
    /// Gets the user with the specified user type and user key.
    /// </summary>
    /// <param name="userSource">The user source.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task();
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        return users.SingleOrDefault();
    }

    /// <summary>
    /// Gets or creates the user from the user source.
    /// </summary>
    /// <param name="userSource">The user source.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task<GetOrCreateUserResult> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task();
        var profilingLock = Profiler.Task("Lock");
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            profilingLock.Dispose();
            var user = await GetAsync(userSource, cancellationToken).ConfigureAwait(false);
            if (user is null)
            {
                var licensedUser = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                var autoUserCreation = await GetAutoUserCreationSettingAsync(cancellationToken).ConfigureAwait(false);
                if (licensedUser && autoUserCreation)
                {
                    var result = await CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                    return new(result.UserId, true, result is { InitialUpdate: true, Details.Email.Length: > 0 });
                }

                throw new InvalidOperationException($"Unable to create user. LicenseSatisfied: {licensedUser} / AutoUserCreation: {autoUserCreation}");
            }

            return new(user.UserId, false, false);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Forgets the password
    /// </summary>
    /// <param name="manicTimeUser">The manicTime user.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task();
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null) throw new ArgumentException("ForgetPassword arguments are missing.");
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var serverUser = users.SingleOrDefault();
        if (serverUser == null) return null;
        if (!string.IsNullOrEmpty(serverUser.LockSecret)) return null;
        var updated = serverUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
        return await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
    }
}
