/*
 * Operations that server roles grant and AuthorizationToken checks.
 */
namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    CreateSetup,
    ViewUsers,
}
