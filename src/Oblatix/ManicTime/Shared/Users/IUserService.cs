namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
    Task<ServerUser?> FirstOrDefaultByIdentityAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users,
        CancellationToken cancellationToken);
}
