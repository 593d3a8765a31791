/*
 * Updates stored user records: it syncs a Windows account's username and display name from the
 * directory, unlocks a locked account with new credentials, records a mail error and sets the
 * primary team. Each method loads the user through _userDatabase and checks its preconditions. It
 * then gets a new ServerUser from that user's Update, Unlock or Set method and saves it. Lock
 * secrets, tokens and cookie secrets pass through TripleDesCipher, and passwords through
 * _passwordHasher.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Does nothing unless the global authentication type is "Windows" and _windowsUserFinder
    /// returns a user for the user key taken as a security id.
    /// </summary>
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var profileScope = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

        var globalSettings = _globalAppSettings.GetSnapshot();
        WindowsUser? windowsUser = globalSettings.AuthenticationType() == "Windows"
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;

        if (windowsUser is not null)
        {
            // The directory lookup gets a 30-second timeout, and a null details result gives a
            // null name.
            string? name = (await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken))?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                // A blank name from the directory keeps the stored one.
                name = null;
            }

            // Because && binds before ||, this saves when a non-blank directory name differs from
            // DisplayName, or whenever the username differs. In that second case a null name falls
            // back to the stored DisplayName.
            if (name is not null && user.DisplayName != name || user.Username != windowsUser.Username)
            {
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Missing inputs throw ArgumentException. Returns null when the user isn't found, has no lock
    /// secret, or gives a lock secret that doesn't match the decrypted stored one. The hard cast
    /// means any other IUserSource type throws InvalidCastException.
    /// </summary>
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profileScope = Profiler.Task("UserService.UnlockUserAsync");

        var manicTimeUser = (ManicTimeUser)user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        // SingleOrDefault throws if more than one user matches the type and key.
        var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false))
            .SingleOrDefault();

        if (serverUser is null || serverUser.LockSecret is null || !LockSecretMatches(TripleDesCipher.Decrypt(serverUser.LockSecret), manicTimeUser.LockSecret))
        {
            return null!;
        }

        // Unlocking an archived user activates them, which the licence's user limit must allow.
        if (serverUser.State == UserStates.Archived && !await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            var message = "Maximum number of users reached.";
            _logger.LogWarning(message);
            throw new InvalidOperationException(message);
        }

        // The password is stored only as a hash, while the token and cookie secret are stored
        // encrypted and so can be decrypted again.
        string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        string token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        string cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        return await _userDatabase.SaveAsync(serverUser.Unlock(passwordHash, token, cookieSecret), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Two nulls count as a match and one null as a mismatch. Otherwise FixedTimeEquals compares
    /// the UTF-8 bytes: inputs of different length return false, and for equal lengths the time
    /// taken doesn't depend on where the bytes first differ.
    /// </summary>
    private static bool LockSecretMatches(string? storedSecret, string? providedSecret)
    {
        if (storedSecret is null || providedSecret is null)
        {
            return storedSecret is null && providedSecret is null;
        }

        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
    }

    /// <summary>
    /// mailError may be null. A missing user throws ArgumentException. A user that isn't of the
    /// ManicTime type, or has no lock secret, throws InvalidOperationException.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var profileScope = Profiler.Task("UserService.SetMailErrorAsync");

        var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (serverUser is null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        if (serverUser.UserType != UserTypes.ManicTime)
        {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(serverUser.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        serverUser = serverUser.SetMailError(mailError);
        await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A non-null team id is checked before the user is loaded: the team must exist and list userId
    /// among its Administrators. A null id skips the check and is passed to SetPrimaryTeamId, and
    /// an unknown user returns null.
    /// </summary>
    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profileScope = Profiler.Task("UserService.SetPrimaryTeamAsync");

        if (primaryTeamId.HasValue)
        {
            var team = await _teamDatabase.GetAsync((TeamId)primaryTeamId.Value, cancellationToken);
            if (team == null || !team.Administrators.Contains(userId))
            {
                throw new UiRequestHandlerException("Primary team can only be set to a team where the user is an administrator");
            }
        }

        var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        if (serverUser is null)
        {
            return null!;
        }

        serverUser = serverUser.SetPrimaryTeamId(primaryTeamId);
        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }
}
