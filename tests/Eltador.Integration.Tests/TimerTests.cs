/*
 * Tests for creating timers through factories. The native factory runs a callback with its state,
 * and the extension overloads create timers through the factory they extend.
 * MappedNativeTimerFactory records each timer's original period and finds timers by the type and
 * name of their callback method. Tick and Tock are empty static methods that serve only as
 * callbacks to look up.
 */
using Eltador.Integration;
using Eltador.Integration.Extensions;

namespace Eltador.Integration.Tests;

public class TimerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static void Tick(object? state) { }

    private static void Tock(object? state) { }

    [Fact]
    public async Task NativeFactoryRunsTheCallbackWithItsState()
    {
        var ran = new TaskCompletionSource<object?>();
        using ITimer timer = new NativeTimerFactory().Create(state => ran.TrySetResult(state), "state", TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        Assert.Equal("state", await ran.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task ExtensionsCreateThroughTheFactoryTheyExtend()
    {
        var factory = new MappedNativeTimerFactory();
        var fired = new TaskCompletionSource();
        var withState = new TaskCompletionSource<int>();
        using ITimer disarmed = factory.Create(() => fired.TrySetResult());
        using ITimer periodic = factory.Create(() => { }, Timeout.InfiniteTimeSpan, TimeSpan.FromMinutes(2));
        using ITimer stateful = factory.Create<int>(value => withState.TrySetResult(value), 42, TimeSpan.Zero, TimeSpan.FromMinutes(3));

        // Only the stateful timer has a zero due time, so it fires with 42. The disarmed timer
        // does not fire until Change arms it.
        Assert.Equal(42, await withState.Task.WaitAsync(Wait));
        Assert.False(fired.Task.IsCompleted);
        // The callback-only overload records an infinite period.
        Assert.Equal(Timeout.InfiniteTimeSpan, factory.GetOriginalPeriodForTimer(disarmed));
        Assert.Equal(TimeSpan.FromMinutes(2), factory.GetOriginalPeriodForTimer(periodic));
        Assert.Equal(TimeSpan.FromMinutes(3), factory.GetOriginalPeriodForTimer(stateful));

        disarmed.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        await fired.Task.WaitAsync(Wait);
    }

    [Fact]
    public void MappedFactoryFindsTimersByTheirCallback()
    {
        var factory = new MappedNativeTimerFactory();
        using ITimer tick = factory.Create(Tick, "tick", Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(5));
        using ITimer tock = factory.Create(Tock, "tock", Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(7));

        // Looking up by type alone returns tick here; naming Tock selects the other timer.
        Assert.Same(tick, factory.GetTimer(typeof(TimerTests)));
        Assert.Same(tick, factory.GetTimer<TimerTests>());
        Assert.Same(tock, factory.GetTimer(typeof(TimerTests), nameof(Tock)));
        Assert.Same(tock, factory.GetTimer<TimerTests>(nameof(Tock)));
        tock.Change(Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(1));
        // Change leaves the recorded original period at 7 seconds.
        Assert.Equal(TimeSpan.FromSeconds(7), factory.GetOriginalPeriodForTimer(tock));
        // A type with no registered callback throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => factory.GetTimer<string>());

        // Reset forgets the mapped timers, so a lookup that worked before now throws.
        factory.Reset();
        Assert.Throws<InvalidOperationException>(() => factory.GetTimer<TimerTests>());
    }
}
