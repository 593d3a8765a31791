/*
 * Three client states; as plain enum values they number zero to two.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked,
}
