namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The operations the current user may do to a user: nobody deactivates or deletes themselves, an
/// archived user is activated only while the licence allows another active user, and only own
/// accounts change their e-mail, under own-account authentication.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _canActivateUsers;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool canActivateUsers)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _canActivateUsers = canActivateUsers;
    }

    public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        yield return ServerUserOperation.Edit;

        var archived = user.State == UserStates.Archived;
        if (archived && _canActivateUsers)
        {
            yield return ServerUserOperation.Activate;
        }

        if (user.UserId != _currentUserId)
        {
            if (!archived)
            {
                yield return ServerUserOperation.Deactivate;
            }

            yield return ServerUserOperation.Delete;
        }

        if (_authenticationType == UserTypes.ManicTime && user.UserType == UserTypes.ManicTime)
        {
            yield return ServerUserOperation.ChangeEmail;
        }
    }
}
