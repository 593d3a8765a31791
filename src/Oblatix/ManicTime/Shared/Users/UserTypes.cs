/*
 * Holds the user type string that UserAllowedOperationsBuilder compares before allowing e-mail
 * changes.
 */
namespace Oblatix.ManicTime.Shared.Users;

public static class UserTypes
{
    public const string ManicTime = "ManicTime";
}
