namespace Eltador.Integration.Reactivity;

/// <summary>
/// Provides a push-based notification for changes in a value.
///
/// Functionally equivalent to ReactiveUI
/// [IObservable*](https://www.reactiveui.net/api/reactiveui/reactiveui.interfaces.iobservablefor/),
/// except it's framework agnostic.
/// </summary>
public interface IObservableValue<out T> : IObservable<T>
{
    /// <summary>
    /// Gets the last value received by this object.
    /// </summary>
    /// <remarks>
    /// This property may return the boxed default value before any value is received.
    /// </remarks>
    T Current { get; }

    /// <summary>
    /// Provides a mechanism for receiving push-based notification of
    /// property changes, and optionally emit the last-sent value in order
    /// to immediately synchronize the state between the Observer
    /// and the Observable object.
    /// </summary>
    /// <param name="observer">
    /// The Observer that will receive notifications of property changes.
    /// </param>
    /// <param name="immediate">
    /// A value indicating whether to emit the most recent value in
    /// the stream of values immediately.
    /// </param>
    /// <returns>
    /// An <see cref="IDisposable"/> representing the subscription to the
    /// value stream.
    /// </returns>
    IDisposable Subscribe(IObserver<T> observer, bool immediate);
}
