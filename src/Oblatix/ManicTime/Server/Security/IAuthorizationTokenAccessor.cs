/*
 * Gives the current context's token; null outside any user context.
 */
namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken? Token { get; }
}
