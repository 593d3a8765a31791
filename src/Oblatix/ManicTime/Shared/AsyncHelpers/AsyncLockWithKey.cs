using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock per key; a key's lock is dropped when nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        _locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // A semaphore is created on every call but kept only when the key has no entry yet.
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Users: 0));
            semaphore = entry.Semaphore;
            // The count is raised before waiting, so Leave never removes a semaphore that someone
            // still waits on.
            _locks[key] = (semaphore, entry.Users + 1);
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed or cancelled wait holds nothing, so only the count is dropped and Release
            // is not called.
            Leave(key);
            throw;
        }

        return Disposable.Create(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }
}
