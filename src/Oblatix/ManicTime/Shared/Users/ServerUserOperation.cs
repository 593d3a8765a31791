namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What the current user may do to another user.
/// </summary>
public enum ServerUserOperation
{
    Edit,
    Activate,
    Deactivate,
    Delete,
    ChangeEmail,
}
