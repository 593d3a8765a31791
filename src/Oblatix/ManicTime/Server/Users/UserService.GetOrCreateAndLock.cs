/*
 * Finds or creates the stored server user for a user source and keeps its username current. The
 * lookup, the creation and the license check all run while holding a lock obtained for the
 * formatted user type and key. When the active user count has already reached the license limit, a
 * new user is saved as archived. The batch method calls the single-user path once per source, and
 * the lock method stores an encrypted lock secret on an existing user.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken = default)
        {
            using var profiling = Profiler.Task("UserService.GetOrCreateUserAsync");
            // The lock is taken before the lookup, so the read-then-save sequence runs while it is
            // held.
            using var lockHolder = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one record matches the type and key.
            var user = users.SingleOrDefault();
            if (user == null)
            {
                // This is an exact type comparison, so only a plain ManicTimeUser source is
                // refused creation.
                if (userSource.GetType() == typeof(ManicTimeUser))
                {
                    throw new UserNotFoundException();
                }

                using (Profiler.Task("CreateUser"))
                {
                    // Details are fetched with a ten-second timeout, and a null name or username
                    // becomes an empty string.
                    var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                    user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details.Name ?? "");

                    // The count is taken before the new user is saved. For example, with a limit
                    // of 5 and 5 active users, 5 < 5 is false, so the new user is archived.
                    if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                    {
                        user = user.Archive();
                    }

                    user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                }

                // False marks a newly created user; the existing-user path returns true.
                return new GetOrCreateUserResult(user, false);
            }

            // A null source username compares as empty, so a stored empty username is not saved
            // again.
            if (user.Username != (userSource.Username ?? ""))
            {
                user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, true);
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default)
        {
            using var profiling = Profiler.Task("UserService.GetOrCreateUsersAsync");
            var users = new List<ServerUser>();
            foreach (var userSource in userSources)
            {
                // Sources are awaited one at a time, and an exception stops the whole batch.
                var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                users.Add(user.ServerUser);
            }

            return users.ToArray();
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
        {
            using var profiling = Profiler.Task("UserService.LockUserAsync");
            // A source of any other type makes this cast throw.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
            {
                throw new ArgumentException("LockUser arguments are missing.");
            }

            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (serverUser == null)
            {
                return null;
            }

            var lockedUser = serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }

        private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            var license = _licenseReader.GetLicense();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            // Archived users are left out of the count, and without a license the limit falls back
            // to 1.
            var result = users.Length < (license?.Settings.NumberOfUsers ?? 1);
            return result;
        }
    }
}
