/*
 * Creates, deactivates and edits server users and checks whether an operation on a user is
 * permitted, with every lookup and write going through the shared user database. Creation and
 * permission checks both ask whether the user count is below the license limit, which decides
 * whether a new user starts active or archived and whether activation is allowed. Lock secrets and
 * generated tokens are encrypted with TripleDesCipher before storage.
 */
#region

using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

#endregion

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(CreateUserAsync));

        // The direct cast throws InvalidCastException for any source that is not a ManicTimeUser.
        var user = (ManicTimeUser)manicTimeUser;

        if (string.IsNullOrEmpty(user.LockSecret)
            || string.IsNullOrEmpty(user.Username)
            || !user.ValidateEmail())
            throw new ArgumentException("CreateUser arguments are invalid or missing.");

        // The secret is stored only in encrypted form.
        var encryptedLockSecret = TripleDesCipher.Encrypt(user.LockSecret);

        bool autoActivate = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        ServerUser serverUser = ServerUser.CreateNew(
            UserTypes.ManicTime,
            user.UserKey,
            user.Username,
            user.DisplayName,
            email: user.Username,
            password: null,
            passwordResetSecret: null,
            encryptedLockSecret,
            UserStates.New,
            autoLoginToken: null);

        // When the license limit is reached, the user is still saved, but archived until
        // activated.
        if (!autoActivate)
        {
            // Requires activation
            serverUser = serverUser.Archive();
        }

        // The caller gets the user returned by the save, not the unsaved instance.
        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken = default)
    {
        ServerUser[] users = await _userDatabase
            .GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if the type and key match more than one user.
        var existingUser = users.SingleOrDefault();

        if (existingUser == null)
        {
            // A missing user yields null instead of an exception, unlike ChangeUserEmailAsync.
            return null;
        }

        var archivedUser = existingUser.Deactivate();
        return await _userDatabase.SaveAsync(archivedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(ChangeUserEmailAsync));

        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false);

        ServerUser? user = users.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        if (user.UserType != UserTypes.ManicTime)
        {
            // Only ManicTime users can change email, presumably because their email doubles as the
            // login key.
            throw new UserNotFoundException();
        }

        user = user.Update(email, user.DisplayName, userKey: email.ToLower());

        if (user.Password != null)
        {
            // With a password set, fresh encrypted tokens are generated alongside the existing
            // password.
            user = user.ResetPasswordHard(user.Password,
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()),
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // The save uses CancellationToken.None, so the caller's token cannot cancel it once the
        // user is loaded.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation(
            $"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<bool> HasPermissionAsync(int currentUserId, ServerUser user,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var canActivateUsers = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var builder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            authenticationType,
            currentUserId,
            canActivateUsers));

        // The operations allowed on the target user are built from the authentication type, the
        // acting user and license headroom, then searched for the requested one.
        return builder.GetAllowedOperations(user).Contains(serverUserOperation);
    }
}
