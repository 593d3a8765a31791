using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Stand-in for the sign-in service: a request that carries "Authorization: Bearer" and a user's
/// stored access token (ServerUser.Token) is signed in as that user; any other request stays
/// anonymous.
/// </summary>
public class TokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Token";

    private readonly IUserDatabase _userDatabase;

    public TokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        IUserDatabase userDatabase)
        : base(options, logger, encoder)
    {
        _userDatabase = userDatabase;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer "))
        {
            return AuthenticateResult.NoResult();
        }

        var token = header["Bearer ".Length..];
        var user = (await _userDatabase.GetAllUsersAsync(Context.RequestAborted)).FirstOrDefault(a => a.Token != null && a.Token == token);
        if (user == null)
        {
            return AuthenticateResult.Fail("Unknown access token.");
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)],
            SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
