/*
 * Authenticates POST requests to the UiRequests controller when the named request class requires
 * it. The name is read from route values, the class is looked up and its UiRequestAttribute
 * checked, and then the default authorization policy is evaluated for authentication. The next
 * delegate is called in every case, so this only establishes identity and leaves rejection to
 * later authorization.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Microsoft.AspNetCore.Authorization.Policy;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        // If routing has not filled in route values, no name is found and the request passes
        // straight through.
        var uiRequestName = GetUiRequestName(context.GetRouteData());

        if (uiRequestName is not null)
        {
            await AuthenticateUiRequestAsync(context, uiRequestName);
        }

        await _next(context);
    }

    /// <summary>
    /// Returns the request name if the request is a POST to UiRequestsController.
    /// </summary>
    private static string GetUiRequestName(RouteData routeData)
    {
        var isPost = routeData.Values["controller"] is "UiRequests"
            && routeData.Values["action"] is "Post";
        if (isPost && routeData.Values["requestName"] is string requestName)
        {
            return requestName;
        }

        return null;
    }

    /// <summary>
    /// Finds the request class and its <see cref="UiRequestAttribute"/> to see the request's access and authentication requirements.
    /// </summary>
    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);

        // A name the cache cannot resolve yields no attribute and is skipped. Only an attribute
        // declared on the class itself counts, not an inherited one.
        var attribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
        if (attribute is null || attribute.Access == UiRequestAccess.Anonymous)
        {
            return;
        }

        var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
        var policy = await policyProvider.GetDefaultPolicyAsync();

        var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
        // The result is ignored, so a failed authentication does not end the request here.
        await policyEvaluator.AuthenticateAsync(policy, context);
    }
}
