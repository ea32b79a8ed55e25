/*
 * Tests for the observable types. ObservableValue holds a current value and pushes changes, while
 * ObservableStream pushes values without keeping one, and both complete their observers on
 * Dispose. The tests check that observers unsubscribing inside OnNext do not cut delivery to the
 * rest. They check that late subscribers to completed sources complete at once. They also check
 * that the async-enumerable adapters turn pushes, completion and errors into an await foreach
 * loop.
 */
using Eltador.Integration.Reactivity;

namespace Eltador.Integration.Tests;

public class ReactivityTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public void ValueNotifiesUpdatesTriggersAndCompletes()
    {
        var value = new ObservableValue<int>(1);
        var seen = new List<string>();
        // An observer that unsubscribes inside OnNext must not cut the others off.
        IDisposable? once = null;
        once = value.Subscribe(new ActionObserver<int>(_ => once!.Dispose()));
        // immediate: true delivers the current value 1 at subscribe time, which is why seen starts
        // with "1".
        value.Subscribe(new ActionObserver<int>(v => seen.Add($"{v}"), onComplete: () => seen.Add("done")), immediate: true);
        value.Update(2);
        value.Update(v => v + 1);
        // The silent update computes 3 × 10 = 30 from the passed argument but notifies nobody, so
        // seen stays at 1, 2, 3 while Current becomes 30.
        value.Update(10, (v, with) => v * with, silent: true);
        Assert.Equal(["1", "2", "3"], seen);
        Assert.Equal(30, value.Current);

        IDisposable? onTrigger = null;
        onTrigger = value.Subscribe(new ActionObserver<int>(_ => onTrigger!.Dispose()));
        // Trigger resends the current 30 without changing it. Dispose then completes the observers
        // ("done"), and later updates throw InvalidOperationException.
        value.Trigger();
        value.Dispose();
        Assert.Equal(["1", "2", "3", "30", "done"], seen);
        Assert.Throws<InvalidOperationException>(() => value.Update(4));

        // Completed(7) is already complete, yet an immediate subscriber still receives 7 before
        // its completion.
        ObservableValue<int>.Completed(7).Subscribe(new ActionObserver<int>(v => seen.Add($"{v}"), onComplete: () => seen.Add("late")), immediate: true);
        Assert.Equal(["7", "late"], seen[^2..]);
    }

    [Fact]
    public void StreamPushesUntilUnsubscribedAndCompletesEveryone()
    {
        var stream = new ObservableStream<int>();
        var first = new List<int>();
        var second = new List<int>();
        int completions = 0;
        IDisposable? once = null;
        once = stream.Subscribe(new ActionObserver<int>(_ => once!.Dispose()));
        IDisposable subscription = stream.Subscribe(new ActionObserver<int>(first.Add, onComplete: () => completions++));
        stream.Subscribe(new ActionObserver<int>(second.Add, onComplete: () => completions++));
        stream.Push(1);
        subscription.Dispose();
        // Push accepts a value, a factory, or a value plus a transform (3 × 10 = 30). The disposed
        // subscription misses 2 and 30.
        stream.Push(() => 2);
        stream.Push(3, with => with * 10);
        Assert.Equal([1], first);
        Assert.Equal([1, 2, 30], second);

        stream.Dispose();
        // Only the still-subscribed observer completes on Dispose. Subscribing afterwards, or to
        // Empty, completes immediately, bringing the count to 3.
        Assert.Equal(1, completions);
        Assert.Throws<InvalidOperationException>(() => stream.Push(4));
        stream.Subscribe(new ActionObserver<int>(first.Add, onComplete: () => completions++));
        ObservableStream<int>.Empty.Subscribe(new ActionObserver<int>(first.Add, onComplete: () => completions++));
        Assert.Equal(3, completions);
        Assert.Equal([1], first);
    }

    [Fact]
    public void ForEachHandsCallbacksAndWithToTheCaller()
    {
        var value = new ObservableValue<int>(5);
        var seen = new List<string>();
        value.ForEach(v => seen.Add($"a{v}"), onComplete: () => seen.Add("a done"));
        value.ForEach(seen, (list, v) => list.Add($"b{v}"), onComplete: list => list.Add("b done"));
        value.ForEach(v => seen.Add($"c{v}"), immediate: true);
        value.ForEach(seen, (list, v) => list.Add($"d{v}"), immediate: true);
        value.Update(6);
        value.Dispose();
        new ActionObserver<List<string>, int>(seen, onError: (list, error) => list.Add(error.Message)).OnError(new Exception("failed"));
        // Immediate subscribers fire first with 5. Then every subscriber gets 6 in subscription
        // order, then completions run in that same order. The state overloads pass seen back as
        // list.
        Assert.Equal(["c5", "d5", "a6", "b6", "c6", "d6", "a done", "b done", "failed"], seen);
    }

    [Fact]
    public async Task AwaitForeachYieldsPushesUntilCompletion()
    {
        var stream = new ObservableStream<int>();
        // Collect subscribes before the pushes; Dispose ends the loop, and the awaited list is [1,
        // 2].
        Task<List<int>> loop = Collect(stream.ToAsyncEnumerable());
        stream.Push(1);
        stream.Push(2);
        stream.Dispose();
        Assert.Equal([1, 2], await loop.WaitAsync(Wait));
    }

    [Fact]
    public async Task OnErrorEndsTheLoopWithThatException()
    {
        var stream = new ObservableStream<int>();
        await using ObservableAsyncEnumerator<int> enumerator = stream.GetAsyncEnumerator();
        stream.Push(1);
        // An error arriving after a pending value does not drop that value: MoveNextAsync first
        // yields 1, then throws the stored TimeoutException.
        enumerator.OnError(new TimeoutException("failed"));
        Assert.True(await enumerator.MoveNextAsync());
        Assert.Equal(1, enumerator.Current);
        await Assert.ThrowsAsync<TimeoutException>(async () => await enumerator.MoveNextAsync());
    }

    private static async Task<List<int>> Collect(ObservableAsyncEnumerable<int> values)
    {
        var list = new List<int>();
        await foreach (int value in values)
        {
            list.Add(value);
        }
        return list;
    }
}
