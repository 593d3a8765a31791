/*
 * Renames all but one account in each group of users whose usernames match ignoring case, and
 * resets a user's password, token and cookie secret, either after checking a reset secret or
 * without one. Both reset paths load the single stored user with the given type and key, hash the
 * new password, encrypt the token and cookie secret with TripleDesCipher, and return what
 * SaveAsync returns. The reset-secret check compares the decrypted stored secret with the supplied
 * one using a fixed-time comparison.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken)
                                           .ConfigureAwait(false);

            // Blank or whitespace usernames are skipped. Each group is ordered by LastSeen, newest
            // first, so groups[0] is the most recently seen account, and only groups with more
            // than one user are kept. For example, "Ann" and "ann" land in one group.
            var duplicates = users
                .Where(u => !string.IsNullOrWhiteSpace(u.Username))
                .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(u => u.LastSeen).ToArray())
                .Where(u => u.Value.Length > 1);

            foreach (var (username, groups) in duplicates)
            {
                // Under Windows authentication, the account whose UserKey matches the Windows
                // lookup is kept. If the lookup returns null or no key matches, the most recently
                // seen account is kept instead.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;

                var activeUser = windowsUser != null
                    ? (groups.SingleOrDefault(u => u.UserKey.Equals(windowsUser.UserKey, StringComparison.OrdinalIgnoreCase)) ?? groups[0])
                    : groups[0];

                var i = 0;
                // This is a reference comparison, so only the chosen object itself is excluded
                // from renaming.
                foreach (var user in groups.Where(u => u != activeUser))
                {
                    // The counter restarts for each group. With three users named "ann", the two
                    // not kept become "ann_old" and then "ann_old1", each keeping its own original
                    // casing.
                    var newUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());

                    await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken)
                                       .ConfigureAwait(false);

                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                    i++;
                }
            }
        }

        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ResetPasswordAsync");
            // All four values must be non-empty, otherwise this throws before anything is read
            // from the database.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }
            // SingleOrDefault gives null when no user matches and throws if more than one does.
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                                                 .ConfigureAwait(false))
                                                 .SingleOrDefault();

            // Returns null without saving when the user is missing, has no stored reset secret, or
            // the secrets differ. A null result from decryption also counts as a mismatch inside
            // SecretsMatch.
            if (serverUser?.PasswordResetSecret == null || !SecretsMatch(TripleDesCipher.Decrypt(serverUser.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
            var updatedUser = serverUser.ResetPassword(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken)
                                      .ConfigureAwait(false);
        }

        /// <summary>
        /// Same steps as ResetPasswordAsync but with no reset-secret check, so only the user's
        /// existence is required.
        /// </summary>
        public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ResetPasswordHardAsync");
            if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                                                 .ConfigureAwait(false))
                                                 .SingleOrDefault();

            if (serverUser == null)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
            var updatedUser = serverUser.ResetPasswordHard(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken)
                                      .ConfigureAwait(false);
        }

        /// <summary>
        /// Both strings are compared as UTF-8 bytes. FixedTimeEquals returns false for different
        /// lengths and otherwise does not stop at the first differing byte.
        /// </summary>
        private static bool SecretsMatch(string? stored, string provided)
        {
            if (stored == null)
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(provided));
        }
    }
}
