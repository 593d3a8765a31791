/*
 * Serves the admin setup endpoints under ui-api/setup, which read, check and write the deployment
 * settings handed to tracker clients. Each action first asserts that the caller's token allows the
 * CreateSetup operation. CheckUser tests a client account against the user database under
 * ManicTime authentication, and otherwise against Windows through CheckWindowsUser, reusing the
 * stored server password unless a new one is sent. Post builds new deployment content from the
 * form, commits it to the global settings scope and returns it as a downloadable JSON file.
 */
using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;
using Autofac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet("")]
    public DeploymentFileDto Get()
    {
        // The authorization check runs before any settings are read.
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.CreateSetup);

        var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // Get passes true here, while CheckUser and Post pass false before they read the stored
        // server password.
        content!.AssertPasswordLocked(true);

        return content!;
    }

    [Authorize]
    [HttpGet("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                // An empty name is answered as Invalid without any lookup.
                return ClientValidStatus.Invalid;
            }

            var settings = _globalAppSettings.GetSnapshot();
            // The comparison is exact and case-sensitive, so any other authentication type value
            // takes the Windows path below.
            if (settings.AuthenticationType() == "ManicTime")
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(
                    UserTypes.ManicTime,
                    clientUsername.ToLower()), cancellationToken);

                if (users.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // If every match has a LockSecret, the result is Locked. SingleOrDefault throws on
                // two or more unlocked matches, and the catch then turns that into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);

                return user == null
                    ? ClientValidStatus.Locked
                    : ClientValidStatus.Valid;
            }

            // Windows accounts must be written as DOMAIN\name. "DOMAIN\name" splits into 2 parts
            // and goes on, while "name" or "a\b\c" gives Invalid.
            var names = clientUsername.Split('\\');
            if (names.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // Without a new password, the check uses the password already saved in the current
            // deployment content.
            if (!updateClientPassword)
            {
                var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                deployment!.AssertPasswordLocked(false);

                clientPassword = deployment?.Server?.Password;
            }

            return CheckWindowsUser(names[0], names[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception ex)
        {
            // Every failure is logged and reported as Invalid, so the caller sees it the same as
            // bad credentials.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost("")]
    public async Task<object> Post([FromBody] SetupPostViewModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.CreateSetup);

        // The content starts empty, so anything the form leaves unset is missing from the
        // committed settings rather than kept from the old ones.
        var deployment = new DeploymentFileDto();

        // A data folder is written only when the option is "custom" and a folder is given.
        if (model.DataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(model.DataFolder))
            {
                deployment.Paths = new() { DataDir = model.DataFolder };
            }
        }

        // The server section is added only for a non-blank URL, and the URL is stored trimmed.
        if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
        {
            var server = new ClientSettingsServerDto();
            server.Url = model.ServerUrl.Trim();

            if (model.SendAsFollowingUser)
            {
                if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        // The lookup uses CancellationToken.None, so an aborted request does not
                        // stop it.
                        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(
                            UserTypes.ManicTime,
                            model.ClientUsername.ToLower()), CancellationToken.None);

                        var user = users.SingleOrDefault(a => a.LockSecret == null);
                        // The token comes from the single unlocked match; it stays null when
                        // nothing matches or every match is locked.
                        server.AccessToken = user?.Token;
                    }
                }
                else if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    server.Username = model.ClientUsername.Trim();

                    if (!string.IsNullOrEmpty(server.Username))
                    {
                        // A new password is taken from the form as sent. Otherwise the stored one
                        // is copied after the same lock assertion that CheckUser uses.
                        if (model.UpdateClientPassword)
                        {
                            server.Password = model.ClientPassword;
                        }
                        else
                        {
                            var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                            deploymentContent!.AssertPasswordLocked(false);
                            server.Password = deploymentContent?.Server?.Password;
                        }
                    }
                    else
                    {
                        server.Password = null;
                    }
                }
            }

            deployment.Server = server;
        }

        // The assertion runs on the built content before the "forbid" marker is set on it.
        deployment.AssertOverride();
        deployment._override = "forbid";

        // Disposing the updater context ends the update after the commit.
        using (var context = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            context.SetDeploymentContent(deployment);
            await context.CommitAsync(CancellationToken.None);
        }

        Response.ContentType = MediaTypes.ApplicationJson;
        // This header makes browsers save the reply as ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        // Indented camel-case output that leaves out null fields, so unset sections do not appear
        // in the file.
        return Json(deployment, new JsonSerializerSettings {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string userName, string? password)
    {
        // The local machine store is used when the domain part equals the machine name in any
        // case; any other value is treated as a domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;

        try
        {
            using var context = new PrincipalContext(contextType, domain);
            return context.ValidateCredentials(userName, password);
        }
        catch (Exception ex)
        {
            // Errors from the context or from validation are logged and count as failed
            // credentials.
            _logger.LogError(ex, "Error checking Windows user {user}", userName);
            return false;
        }
    }
}
