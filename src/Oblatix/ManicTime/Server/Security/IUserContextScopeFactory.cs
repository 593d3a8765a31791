namespace Oblatix.ManicTime.Server.Security;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// The code that runs until the result is disposed runs in the given user context.
    /// </summary>
    IDisposable Create(UserContext userContext);
}
