/*
 * Turns a SemaphoreSlim wait into a disposable scope. Each WaitScoped or WaitScopedAsync overload
 * waits on the semaphore and, once it has entered, returns a SemaphoreAccessScope whose Dispose
 * releases that one entry, so callers pair wait and release with a using block. Timed overloads
 * turn a timed-out wait into OperationCanceledException, the same exception a cancelled token
 * raises, so callers catch one type for both.
 */
namespace Eltador.Integration.Extensions;

/// <summary>
/// Owns exactly one entry of the semaphore; it must be created only after a successful wait, as
/// every WaitScoped overload does, or Dispose would release a count that was never taken.
/// </summary>
public sealed class SemaphoreAccessScope : IDisposable
{
    private SemaphoreSlim? _semaphore;

    public SemaphoreAccessScope(SemaphoreSlim semaphore)
    {
        _semaphore = semaphore;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        
        // Swapping the field to null atomically lets only one Dispose call, even among concurrent
        // ones, reach Release, so the count is returned once.
        SemaphoreSlim? semaphore = Interlocked.Exchange(ref _semaphore, null);

        if (semaphore is not null)
        {
            try
            {
                // If the semaphore itself has been disposed meanwhile, the resulting
                // ObjectDisposedException is swallowed so that leaving the scope does not throw.
                semaphore.Release();
            }
            catch (ObjectDisposedException) { }
        }
        else
        {
            // A second Dispose finds the field already null and throws instead of releasing again.
            throw new ObjectDisposedException("Semaphore scope was disposed multiple times");
        }
    }
}

public static class SemaphoreExtensions
{
    public static SemaphoreAccessScope WaitScoped(this SemaphoreSlim semaphore)
    {
        semaphore.Wait();
        
        return new SemaphoreAccessScope(semaphore);
    }
    
    public static SemaphoreAccessScope WaitScoped(this SemaphoreSlim semaphore, CancellationToken cancellationToken)
    {
        semaphore.Wait(cancellationToken);
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static SemaphoreAccessScope WaitScoped(this SemaphoreSlim semaphore, TimeSpan timeout)
    {
        // Wait returns false on timeout without entering, so no scope is created and nothing needs
        // releasing.
        if (semaphore.Wait(timeout) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static SemaphoreAccessScope WaitScoped(this SemaphoreSlim semaphore, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (semaphore.Wait(timeout, cancellationToken) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static SemaphoreAccessScope WaitScoped(this SemaphoreSlim semaphore, int millisecondsTimeout)
    {
        if (semaphore.Wait(millisecondsTimeout) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static SemaphoreAccessScope WaitScoped(this SemaphoreSlim semaphore, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (semaphore.Wait(millisecondsTimeout, cancellationToken) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static async Task<SemaphoreAccessScope> WaitScopedAsync(this SemaphoreSlim semaphore)
    {
        // ConfigureAwait(false) lets the continuation that builds the scope run on any thread; the
        // scope does not depend on the caller's context.
        await semaphore.WaitAsync().ConfigureAwait(false);
        
        return new SemaphoreAccessScope(semaphore);
    }
    
    public static async Task<SemaphoreAccessScope> WaitScopedAsync(this SemaphoreSlim semaphore, CancellationToken cancellationToken)
    {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static async Task<SemaphoreAccessScope> WaitScopedAsync(this SemaphoreSlim semaphore, TimeSpan timeout)
    {
        // With a zero timeout this tries to enter only once and throws at once if the count is
        // zero.
        if (await semaphore.WaitAsync(timeout).ConfigureAwait(false) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static async Task<SemaphoreAccessScope> WaitScopedAsync(this SemaphoreSlim semaphore, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static async Task<SemaphoreAccessScope> WaitScopedAsync(this SemaphoreSlim semaphore, int millisecondsTimeout)
    {
        if (await semaphore.WaitAsync(millisecondsTimeout).ConfigureAwait(false) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }

    public static async Task<SemaphoreAccessScope> WaitScopedAsync(this SemaphoreSlim semaphore, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (await semaphore.WaitAsync(millisecondsTimeout, cancellationToken).ConfigureAwait(false) is false)
        {
            throw new OperationCanceledException();
        }
        
        return new SemaphoreAccessScope(semaphore);
    }
}
