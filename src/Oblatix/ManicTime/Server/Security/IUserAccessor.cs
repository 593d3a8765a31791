/*
 * Gives the current context's user; UserContextAccessor gives null outside a context.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserAccessor
{
    ServerUser User { get; }
}
