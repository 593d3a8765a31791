/*
 * Clears stale password-reset data and removes references to users marked as deleted. Each pass
 * loads the whole user set, filters it in memory, then saves or cleans users one at a time inside
 * a profiling scope.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			using(Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
			{
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

				// A user qualifies when a reset secret exists and its date is missing or more than
				// one local-time day old: 25 hours gives about 1.04 days and is cleared, while 23
				// hours is kept.
				foreach(var user in users.Where(a =>
				{
					if(a.PasswordResetSecret != null)
					{
						if(a.PasswordResetDate.HasValue)
						{
							var now = DateTime.Now;
							var time = now.Subtract(a.PasswordResetDate.Value);
							return time.TotalDays > 1;
						}

						// A secret with no date counts as expired.
						return true;
					}

					return false;
				}))
				{
					await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
				}
			}
		}

		public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken = default(CancellationToken))
		{
			using(Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
			{
				// The query turns on IncludeMarkedAsDeleted so that the Deleted users this loop
				// needs can be included in the results.
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeMarkedAsDeleted = true}, cancellationToken).ConfigureAwait(false);

				foreach(var user in users.Where(a => a.Deleted))
				{
					await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
