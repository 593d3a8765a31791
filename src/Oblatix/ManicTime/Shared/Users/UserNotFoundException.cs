/*
 * An exception type that adds nothing to what Exception provides.
 */
namespace Oblatix.ManicTime.Shared.Users;

public class UserNotFoundException : Exception
{
}
