/*
 * Keeps the current user context in an AsyncLocal shared by all instances, so each asynchronous
 * flow sees its own value.
 */
using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Keeps the user context of the current asynchronous flow.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User!;

    public AuthorizationToken? Token => Current.Value?.Token;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        Current.Value = userContext;
        // Disposing puts back the context that was current before, so nested scopes unwind in
        // order.
        return Disposable.Create(() => Current.Value = previous);
    }
}
