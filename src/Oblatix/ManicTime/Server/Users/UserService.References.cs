/*
 * Removes everything tied to one server user, then deletes the user record itself. The first group
 * of deletions runs inside a user-context scope built for that user; team membership, custom work
 * time, screenshots, user-scoped settings and actor assignments are removed after that scope has
 * been disposed. Leave types, tag combinations and assignments are touched only when multitenancy
 * is disabled. Each updater stages its changes and applies them on CommitAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Steps run strictly in sequence. The user record is deleted last, so an exception from
        /// any earlier step leaves the user in place.
        /// </summary>
        public async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var profiling = Profiler.Task($"UserService.{nameof(RemoveAllUserReferencesAsync)}");

            // The context carries no authorization token and uses settings scopes derived from
            // this user id. Calls inside the using block run under it, and it ends before the team
            // step.
            var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId));
            using (var userContextScope = _userContextScopeFactory.Create(userContext))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                { // remove annual leaves
                    // All annual leaves are loaded and filtered in memory. ToArray fixes the
                    // user's list before the deletion loop starts.
                    var annualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    var annualLeavesOfUser = annualLeaves.Where(s => s.UserId == user.UserId).ToArray();
                    foreach (var annualLeave in annualLeavesOfUser)
                        await _annualLeaveDatabase.DeleteAsync(annualLeave.Id).ConfigureAwait(false);
                }

                // remove leaves
                if (_multitenancySettings.Enabled == false)
                {
                    // Under the user's context these clear only this user's leave types, tag
                    // combinations and assignments.
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    // DeleteAll only stages the removal; nothing changes until CommitAsync, and
                    // the using disposes the updater afterwards.
                    using var assignments = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    assignments.DeleteAll();
                    await assignments.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // remove team membership
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                // Teams without this user are skipped, so only teams that actually change are
                // saved.
                if (team.Members.Any(s => s.UserId == user.UserId) == false) //not for this user
                    continue;

                // The team returned by RemoveMember is what gets saved.
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }

            {
                // remove settings
                await DeleteCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                // Screenshots are addressed by the user id's string form.
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);
                var settingsScopes = new[]
                {
                    new SettingsScope("User", user.UserId.ToString()),
                };
                // The "User" scope with this id limits the updater to this user's settings. Every
                // root key is deleted and then committed in one call.
                using var userSettings = await _globalAppSettings.GetUpdaterAsync(settingsScopes, cancellationToken: cancellationToken).ConfigureAwait(false);
                foreach (var rootKey in userSettings.GetAllRootKeys())
                    userSettings.Delete(rootKey);
                await userSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
                if (_multitenancySettings.Enabled == false)
                {
                    // Here, outside the user context, only assignments whose actor is this user
                    // are removed. As in the earlier block, this happens only when multitenancy is
                    // disabled.
                    using var assignments = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    assignments.DeleteRange(s => s.Actor.UserId == user.UserId);
                    await assignments.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            // remove user
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
