using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Whether users unknown to the server are created when they first sign in: "users.autoUserCreation" of the global scope.
    /// </summary>
    private Task<bool> GetAutoUserCreationSettingAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_globalAppSettings.GetSnapshot().Get<bool>("users.autoUserCreation"));
}
