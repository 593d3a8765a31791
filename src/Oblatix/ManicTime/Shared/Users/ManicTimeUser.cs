using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// An own account: its username is an e-mail address, and its key is the username in lower case.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string displayName, string password, string token, string cookieSecret, string lockSecret,
        string passwordResetSecret)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => UserTypes.ManicTime;

    public string UserKey => Username.ToLower();

    public string Username { get; }

    public string? DisplayName { get; }

    public string? Password { get; }

    public string? Token { get; }

    public string? CookieSecret { get; }

    public string? LockSecret { get; }

    public string? PasswordResetSecret { get; }

    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// Only checks that the username parses as a mail address; nothing is sent.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    /// <summary>
    /// Answers at once from stored fields. The timeout and the token are not used.
    /// </summary>
    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(Username, DisplayName));
}
