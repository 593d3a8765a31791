namespace Oblatix.ManicTime.Shared.Users;

public class GetOrCreateUserResult
{
    /// <summary>
    /// existed becomes !WasCreated, and this path never reports an update.
    /// </summary>
    public GetOrCreateUserResult(ServerUser serverUser, bool existed)
        : this(serverUser.UserId, !existed, false)
    {
        ServerUser = serverUser;
    }

    /// <summary>
    /// This path leaves ServerUser null.
    /// </summary>
    public GetOrCreateUserResult(int userId, bool wasCreated, bool wasUpdated)
    {
        UserId = userId;
        WasCreated = wasCreated;
        WasUpdated = wasUpdated;
    }

    public int UserId { get; }

    /// <summary>
    /// Set only where the user itself was at hand.
    /// </summary>
    public ServerUser? ServerUser { get; }

    public bool WasCreated { get; }

    public bool WasUpdated { get; }
}
