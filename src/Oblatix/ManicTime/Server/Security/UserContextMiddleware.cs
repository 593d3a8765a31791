using System.Security.Claims;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Runs a signed-in request in the context of its user, authorized for the operations of the
/// user's server roles; an operation it isn't authorized for ends the request with 403.
/// </summary>
public class UserContextMiddleware
{
    private readonly RequestDelegate _next;

    public UserContextMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
        IUserContextScopeFactory userContextScopeFactory)
    {
        var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = userId == null ? null : (await userDatabase.GetUsersAsync(context.RequestAborted, int.Parse(userId))).SingleOrDefault();
        if (user == null)
        {
            await _next(context);
            return;
        }

        var token = new AuthorizationToken(await serverRoleDatabase.GetOperationsAsync(user.UserId, context.RequestAborted));
        using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopesFactory.Create(user.UserId))))
        {
            try
            {
                await _next(context);
            }
            catch (UnauthorizedAccessException)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        }
    }
}
