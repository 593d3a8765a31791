namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user may be given any operation that one of the builders allows.
/// </summary>
public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder[] _builders;

    public UsersAllowedOperationsBuilder(params UserAllowedOperationsBuilder[] builders)
    {
        _builders = builders;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) =>
        _builders.SelectMany(a => a.GetAllowedOperations(user)).ToHashSet();
}
