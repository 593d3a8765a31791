/*
 * An immutable filter over stored users: the With methods copy it with more conditions set, and
 * Matches needs every set condition to hold, with null meaning no condition.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// All gives every user but those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    /// <summary>
    /// Archived users are included by default, while users marked as deleted are left out because
    /// that flag defaults to false.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;

    public bool IncludeMarkedAsDeleted { get; init; }

    public int[]? UserIds { get; init; }

    public string? UserType { get; init; }

    public string? UserKey { get; init; }

    /// <summary>
    /// An empty array matches no user, while null matches every user. Type and key are compared
    /// with ==, which is ordinal and case-sensitive.
    /// </summary>
    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIdentity(ManicTimeUser user) => WithUserTypeAndKey(user.UserType, user.UserKey);

    public bool Matches(ServerUser user) =>
        (IncludeArchived || user.State != UserStates.Archived)
        && (IncludeMarkedAsDeleted || !user.Deleted)
        && (UserIds == null || UserIds.Contains(user.UserId))
        && (UserType == null || user.UserType == UserType)
        && (UserKey == null || user.UserKey == UserKey);
}
