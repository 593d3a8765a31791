using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.PluginParameters.Storages;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
  private readonly IUserDatabase _userDatabase;
  private readonly ServerRoleDatabase _serverRoleDatabase;
  private readonly TeamDatabase _teamDatabase;
  private readonly LeaveService _leaveService;
  private readonly LeaveTypeDatabase _leaveTypeDatabase;
  private readonly IWindowsUserFinder _windowsUserFinder;
  private readonly ITimelineService _timelineService;
  private readonly PasswordHasher _passwordHasher;
  private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
  private readonly GlobalAppSettings _globalAppSettings;
  private readonly ILogger<UserService> _logger;
  private readonly TokenGenerator _tokenGenerator;
  private readonly IUserContextScopeFactory _userContextScopeFactory;
  private readonly IMultitenancySettings _multitenancySettings;
  private readonly NotificationService _notificationService;
  private readonly TagCombinationListDatabase _tagCombinationListDatabase;
  private readonly AnnualLeaveDatabase _annualLeaveDatabase;
  private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
  private readonly LicenseResolver _licenseReader;

  public bool CanEditUsers => true;
  
  private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

  public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
    LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService, PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings, NotificationService notificationService,
    IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory)
  {
    _userDatabase = userDatabase;
    _notificationService = notificationService;
    _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    _serverRoleDatabase = serverRoleDatabase;
    _leaveService = leaveService;
    _passwordHasher = passwordHasher;
    _assignmentUpdaterFactory = assignmentUpdaterFactory;
    _annualLeaveDatabase = annualLeaveDatabase;
    _teamDatabase = teamDatabase;
    _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    _logger = logger;
    _windowsUserFinder = windowsUserFinder;
    _globalAppSettings = globalAppSettings;
    _leaveTypeDatabase = leaveTypeDatabase;
    _multitenancySettings = multitenancySettings;
    _tagCombinationListDatabase = tagCombinationListDatabase;
    _userContextScopeFactory = userContextScopeFactory;
    _timelineService = timelineService;
    _tokenGenerator = tokenGenerator;
  }

  public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
  {
    // Password reset tokens are removed before the user row, so none remain pointing at a deleted
    // user.
    var activationTokens = await _passwordHasher.GetPasswordResetTokensByUserAsync(userId, cancellationToken);
    foreach (var token in activationTokens)
    {
      await _passwordHasher.DeletePasswordResetTokenAsync(token, cancellationToken);
    }
    
    await _userDatabase.DeleteAsync(userId, cancellationToken);
  }

  public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
  {
    // Subordinates of deleted supervisors get their supervisor cleared first, then orphaned
    // subordinate rows are removed.
    foreach (
      var subordinatesUser in await _userDatabase
        .GetSubordinatesWhoseSupervisorHaveBeenDeletedAsync(cancellationToken)
      )
    {
      await _userDatabase.UpdateSupervisorAsync(subordinatesUser.UserId, null, cancellationToken);
    }

    await _userDatabase.DeleteOrphanedSubordinatesAsync(cancellationToken);
  }

  [SupportedOSPlatform("windows")]
  public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
  {
    var wherePredicate = new UserWhereClause()
      .ExcludeLogins([InternalUsers.AdministratorLogin, InternalUsers.AuditLogin])
      .WindowsLoginApplies();
    
    var enumerable = users.ToList();
    if (enumerable.Any())
    {
      // An empty list means no filter, so every Windows-login user except the administrator and
      // audit accounts is refreshed.
      wherePredicate = wherePredicate.Where(x => enumerable.Contains(x));
    }

    var allUsers = await _userDatabase.GetAllAsync(
      wherePredicate,
      cancellationToken
    );

    foreach (var user in allUsers)
    {
      var adUser = _windowsUserFinder.Find(new UiWindowsUserSource(user.Login, null, null));
      // The stored name is kept when the directory has no entry, either name part is blank, or
      // both parts already match; the && binds tighter than the ||.
      if (adUser == null
          || string.IsNullOrWhiteSpace(adUser.FirstName)
          || string.IsNullOrWhiteSpace(adUser.LastName)
          || adUser.FirstName == user.FirstName
          && adUser.LastName == user.LastName)
      {
        continue;
      }

      await _userDatabase.UpdateFullNameAsync(user.UserId, new FullName(adUser.FirstName, adUser.LastName), null, null, cancellationToken);
    }
  }

  [SupportedOSPlatform("windows")]
  public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
  {
    var users = await _userDatabase.GetAllAsync(
      new UserWhereClause()
        .WindowsLoginApplies(),
      cancellationToken
    );

    foreach (var user in users)
    {
      var adUsers = new List<Tuple<PrincipalContext, UserPrincipal>>();
      FindPrincipal(adUsers, user.Login);

      // Let's just take the 1st found larry/curly/moe
      if (adUsers.Count == 0)
      {
        continue;
      }

      var userPrincipal = adUsers.First().Item2;
      // A login is replaced by the user principal name only when the first principal found belongs
      // to the user's own domain and the names differ ignoring case.
      if (user.DomainName != userPrincipal.Context.Name
          || string.Equals(user.Login, userPrincipal.UserPrincipalName, StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      await _userDatabase.UpdateLoginAsync(user.UserId, userPrincipal.UserPrincipalName, null, null);
    }
  }

  public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
  {
    var users = new List<ServerUser>();
    foreach (var userSource in userSources)
    {
      var result = await GetOrCreateUserAsync(userSource, cancellationToken);
      // Only users that were created or had their domain changed are returned; users that already
      // existed are left out.
      if (result.WasCreated || result.WasUpdated)
      {
        users.Add(result.User);
      }
    }

    return [.. users];
  }

  public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
  {
    var user = await GetAsync(userSource, cancellationToken);
    if (user != null)
    {
      return new GetOrCreateUserResult(user, wasCreated: false, wasUpdated: false);
    }

    // Only one thread will create the user, other threads will wait for the lock to be released
    using (await _getOrCreateUserLock.GetLockForKeyAsync(userSource.Login))
    {
      // Check again if the user exists - the lock could have been released by another thread when the user was already created
      user = await GetAsync(userSource, cancellationToken);
      if (user != null)
      {
        return new GetOrCreateUserResult(user, wasCreated: false, wasUpdated: false);
      }

      var (wasCreated, wasUpdated) = (false, false);
      user = await CreateUserAsync(userSource, cancellationToken);
      if (user != null)
      {
        wasCreated = true;
      }
      else
      {
        // A null from CreateUserAsync means the insert hit a database error, typically because the
        // login already exists under a different domain; that row is moved to the reported domain
        // instead of adding a second one.
        user = await UpdateDomainNameAsync(userSource, cancellationToken);
        if (user != null)
        {
          wasUpdated = true;
        }

        // Neither insert nor domain update produced a user, so there is no account to hand back
        // and the caller gets an exception rather than a null.
        if (user == null)
        {
          throw new InvalidOperationException($"Failed to get or create user {userSource.Login}");
        }
      }

      return new GetOrCreateUserResult(user, wasCreated: wasCreated, wasUpdated: wasUpdated);
    }


  }

  public async Task<ServerUser?> GetAsync(IUserSource userSource,
    CancellationToken cancellationToken)
  {
    var user = await _userDatabase.GetAsync(userSource.Login, userSource.DomainName, cancellationToken);
    if (user is not null)
    {
      return user;
    }
    
    // Fallback order when the exact login and domain match fails: with a domain given, retry the
    // login with no domain; with no domain and a backslash in the login, match on the login part
    // ignoring the domain; otherwise look up the login with no domain.
    return ((userSource.Login, userSource.DomainName) switch
    {
      (_, not null) => await _userDatabase.GetAsync(userSource.Login, null, cancellationToken),
      (not null, _) when userSource.Login.Contains('\\') =>
        await _userDatabase.GetByDomainNameAndLoginOmittingDomainAsync(null, userSource.Login, cancellationToken),
      _ => await _userDatabase.GetAsync(userSource.Login, null, cancellationToken)
    })!;
  }

  public async Task<ServerUser?> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
  {
    // The licence check counts licensed users before the insert, and AddAsync can still reject
    // with LicensedUsersExceededException, which is logged and rethrown rather than turned into
    // null.
    if (!_licenseReader.CanCreateUser(await _userDatabase.GetLicensedUsersCountAsync(cancellationToken)))
    {
      var message = $"Maximum number of users {_licenseReader.MaximumNumberOfUsers} reached.";
      _logger.LogWarning(message);
      throw new InvalidOperationException(message);
    }

    try
    {
      var userId = await _userDatabase.AddAsync(
        manicTimeUser.Login,
        manicTimeUser.DomainName,
        [manicTimeUser.FirstName ?? manicTimeUser.Login, manicTimeUser.LastName ?? string.Empty],
        isActive: true,
        johnDoeServiceUserId: null,
        cancellationToken
      );

      // The returned object keeps the source's names, so a null first or last name here differs
      // from what was stored.
      return new ServerUser(userId, manicTimeUser.Login, manicTimeUser.DomainName, manicTimeUser.FirstName,
        manicTimeUser.LastName, null, null, null, null, false, DateTime.UtcNow);
    }
    catch (LicensedUsersExceededException ex)
    {
      _logger.LogWarning(ex, ex.Message);
      throw;
    }
    catch (DbException)
    {
      // Any other database failure returns null, which GetOrCreateUserAsync treats as a cue to try
      // a domain update instead.
      return null;
    }
  }


  public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
  {
    var foundUser = await GetAsync(user, cancellationToken);
    if (foundUser == null)
    {
      throw new InvalidOperationException("User not found");
    }

    // Unlocking is checked against the active user count, not the licensed count used when
    // creating users.
    if (!_licenseReader.CanUnlockUser(await _userDatabase.GetActiveUsersCountAsync(cancellationToken)))
    {
      var message = $"Maximum number of users {_licenseReader.MaximumNumberOfUsers} reached.";
      _logger.LogWarning(message);
      throw new InvalidOperationException(message);
    }

    return await _userDatabase.UnlockAsync(foundUser.UserId, cancellationToken);
  }
  
  
  public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
  {
    var foundUser = await GetAsync(user, cancellationToken);
    if (foundUser == null)
    {
      throw new InvalidOperationException("User not found");
    }

    return await _userDatabase.LockAsync(foundUser.UserId, cancellationToken);
  }

  public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
  {
    if (primaryTeamId.HasValue)
    {
      var team = await _teamDatabase.GetAsync((TeamId)primaryTeamId.Value, cancellationToken);
      // A missing team and a team where the user is not an administrator are rejected alike; a
      // null team id clears the primary team with no check.
      if (team == null || !team.Administrators.Contains(userId))
      {
        throw new UiRequestHandlerException("Primary team can only be set to a team where the user is an administrator");
      }
    }
    return await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken);
  }
}
