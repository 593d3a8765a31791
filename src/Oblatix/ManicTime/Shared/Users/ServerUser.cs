using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user as stored; every change gives a new instance, which IUserDatabase.SaveAsync stores whole.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? AutoLoginToken { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public UserStates State { get; init; }
    public bool Deleted { get; init; }
    public DateTime LastSeen { get; init; }

    /// <summary>
    /// A new user still waits for its first update.
    /// </summary>
    [JsonIgnore]
    public bool InitialUpdate => State == UserStates.New;

    [JsonIgnore]
    public UserDetails Details => new(Username, DisplayName) { Email = Email };

    /// <summary>
    /// UserId stays 0, so UserDatabase.SaveAsync assigns the next free id on the first save.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email = null,
        string? password = null, string? passwordResetSecret = null, string? lockSecret = null, UserStates userState = UserStates.New,
        string? autoLoginToken = null)
    {
        return new ServerUser
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Email = email,
            Password = password,
            PasswordResetSecret = passwordResetSecret,
            LockSecret = lockSecret,
            State = userState,
            AutoLoginToken = autoLoginToken,
        };
    }

    public ServerUser Update(string username, string displayName, string userKey) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey };

    /// <summary>
    /// Keeps the sign-in secrets; Deactivate clears them as well.
    /// </summary>
    public ServerUser Archive() => this with { State = UserStates.Archived };

    /// <summary>
    /// Archives the user and signs them out.
    /// </summary>
    public ServerUser Deactivate() => Archive() with { Token = null, CookieSecret = null };

    /// <summary>
    /// Only flags the user. The record stays stored, and UserDatabaseQuery.All skips it.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// A locked user can't sign in until unlocked with the lock secret.
    /// </summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, Password = null, Token = null, CookieSecret = null };

    /// <summary>
    /// Makes the user Active, even one that was New or Archived.
    /// </summary>
    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
        this with { LockSecret = null, Password = passwordHash, Token = token, CookieSecret = cookieSecret, State = UserStates.Active };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Clears the reset secret and date after setting the new password; ResetPasswordHard keeps
    /// them.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        ResetPasswordHard(passwordHash, token, cookieSecret).RemoveResetPassword();

    /// <summary>
    /// Any pending reset secret and date stay in place.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) =>
        this with { Password = passwordHash, Token = token, CookieSecret = cookieSecret };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    /// <summary>
    /// Null clears the primary team.
    /// </summary>
    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
