/*
 * Collects the services and databases that the other parts of the partial UserService class work
 * with, and wires them up in one constructor. Every dependency except the license resolver arrives
 * as a constructor argument and is stored in a readonly field. The fields are then fixed for the
 * life of the instance. The class also exposes a constant edit permission and owns one keyed async
 * lock.
 */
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
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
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
  /// <summary>
  /// Each of these fields is assigned exactly once, in the constructor, and is never reassigned
  /// afterwards, so every caller of this instance sees the same set of dependencies.
  /// </summary>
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
  /// <summary>
  /// This is the only field that is not filled from a constructor parameter of its own type; the
  /// constructor pulls it from the service provider instead.
  /// </summary>
  private readonly LicenseResolver _licenseReader;

  /// <summary>
  /// Returns true for every instance, without consulting settings, roles or the current user.
  /// </summary>
  public bool CanEditUsers => true;
  
  /// <summary>
  /// Created by the field initializer before the constructor body runs, so it exists even though
  /// the constructor never touches it; one lock object is shared by all calls on this instance.
  /// </summary>
  private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

  /// <summary>
  /// The constructor keeps no reference to the service provider and does no null checks on its
  /// other arguments; it only copies them into fields.
  /// </summary>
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
    // GetRequiredService throws if LicenseResolver is not registered, which makes construction
    // fail before the remaining fields are assigned.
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
}
