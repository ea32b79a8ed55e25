/*
 * Turns up to three optional delegates into an IObserver<T>, forwarding each notification to its
 * delegate and dropping it silently when that delegate was not given. The second form stores one
 * value at construction and passes it as the first argument to every delegate.
 */
using System.Runtime.CompilerServices;

namespace Eltador.Integration.Reactivity;

public sealed class ActionObserver<TValue> : IObserver<TValue>
{
    private readonly Action<TValue>? _onNext;
    private readonly Action<Exception>? _onError;
    private readonly Action? _onComplete;

    public ActionObserver(Action<TValue>? onNext = null, Action<Exception>? onError = null, Action? onComplete = null)
    {
        _onNext = onNext;
        _onError = onError;
        _onComplete = onComplete;
    }

    public void OnNext(TValue value)
    {
        _onNext?.Invoke(value);
    }

    public void OnError(Exception error)
    {
        _onError?.Invoke(error);
    }

    public void OnCompleted()
    {
        _onComplete?.Invoke();
    }
}

/// <summary>
/// Forwards the same way, but each callback receives the stored value first, so it can work without
/// capturing state.
/// </summary>
public sealed class ActionObserver<TWith, TValue> : IObserver<TValue>
{
    /// <summary>
    /// Handed unchanged to every callback and never replaced after construction.
    /// </summary>
    private readonly TWith _with;
    private readonly Action<TWith, TValue>? _onNext;
    private readonly Action<TWith, Exception>? _onError;
    private readonly Action<TWith>? _onComplete;

    public ActionObserver(TWith with, Action<TWith, TValue>? onNext = null, Action<TWith, Exception>? onError = null, Action<TWith>? onComplete = null)
    {
        _with = with;
        _onNext = onNext;
        _onError = onError;
        _onComplete = onComplete;
    }

    public void OnNext(TValue value)
    {
        _onNext?.Invoke(_with, value);
    }

    public void OnError(Exception error)
    {
        _onError?.Invoke(_with, error);
    }

    public void OnCompleted()
    {
        _onComplete?.Invoke(_with);
    }
}
