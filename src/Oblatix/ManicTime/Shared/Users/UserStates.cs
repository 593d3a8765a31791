/*
 * The states a stored user can be in; UserDatabaseQuery can filter out archived users.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum UserStates
{
    New,
    Active,
    Archived,
}
