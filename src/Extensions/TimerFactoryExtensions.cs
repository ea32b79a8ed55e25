/*
 * Adapts parameterless and typed callbacks to the factory's object-state callback form, with one
 * variant that passes InfiniteDelay for both due time and period.
 */
using System;
using System.Threading;

namespace Eltador.Integration.Extensions;

public static class TimerFactoryExtensions
{
    private static readonly TimeSpan InfiniteDelay = Timeout.InfiniteTimeSpan;

    public static ITimer Create(this ITimerFactory factory, Action callback)
    {
        return factory.Create(_ => callback(), null, InfiniteDelay, InfiniteDelay);
    }
    
    public static ITimer Create(this ITimerFactory factory, Action callback, TimeSpan dueTime, TimeSpan period)
    {
        return factory.Create(_ => callback(), null, dueTime, period);
    }
    
    public static ITimer Create<T>(this ITimerFactory factory, Action<T> callback, T state, TimeSpan dueTime, TimeSpan period)
    {
        // The state comes back as object and is cast to T before callback runs.
        return factory.Create(s => callback((T)s!), state, dueTime, period);
    }
}
