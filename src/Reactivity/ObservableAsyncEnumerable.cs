/*
 * Bridges push-based IObservable sources to await foreach. The enumerable struct only carries the
 * observable; each GetAsyncEnumerator call creates an enumerator that subscribes itself and queues
 * every OnNext in an unbounded channel. MoveNextAsync drains that channel, so a slow consumer
 * never blocks the producer and values are kept until read.
 */
using System.Threading.Channels;

namespace Eltador.Integration.Reactivity
{
	public readonly struct ObservableAsyncEnumerable<TValue> : IAsyncEnumerable<TValue>
	{
		private readonly IObservable<TValue> _observable;

		public ObservableAsyncEnumerable(IObservable<TValue> observable)
		{
			_observable = observable;
		}

		public ObservableAsyncEnumerator<TValue> GetAsyncEnumerator(CancellationToken cancellationToken = default)
		{
			return new ObservableAsyncEnumerator<TValue>(_observable, cancellationToken);
		}

		IAsyncEnumerator<TValue> IAsyncEnumerable<TValue>.GetAsyncEnumerator(CancellationToken cancellationToken)
		{
			return GetAsyncEnumerator(cancellationToken);
		}
	}

	public sealed class ObservableAsyncEnumerator<TValue> : IAsyncEnumerator<TValue>, IObserver<TValue>
	{
		private readonly Channel<TValue> _notifications;
		private readonly IDisposable _subscription;
		private readonly CancellationToken _cancellationToken;
		private TValue _current;

		public TValue Current => _current;

		public ObservableAsyncEnumerator(IObservable<TValue> observable, CancellationToken cancellationToken = default)
		{
			// NOTE: 'SingleWriter = true' may result in undefined behavior!
			_notifications = Channel.CreateUnbounded<TValue>(new UnboundedChannelOptions() { AllowSynchronousContinuations = false, SingleReader = true, SingleWriter = true });
			_cancellationToken = cancellationToken;
			// Subscribing in the constructor means values pushed before the first MoveNextAsync
			// are buffered, not lost.
			_subscription = observable.Subscribe(this);
		}

		public async ValueTask<bool> MoveNextAsync()
		{
			while (true)
			{
				// NOTE: We can't block the thread here, as callbacks from the observable are potentially synchronous and would deadlock otherwise!
				if (_notifications.Reader.TryRead(out _current))
				{
					return true;
				}
				else if (!await _notifications.Reader.WaitToReadAsync(_cancellationToken).ConfigureAwait(false))
				{
					await _notifications.Reader.Completion.ConfigureAwait(false);
					return false;
				}
			}
		}

		public ValueTask DisposeAsync()
		{
			// Completing the writer first makes later OnNext calls fail their TryWrite, so those
			// values are dropped before the subscription is released.
			_notifications.Writer.TryComplete();
			_subscription.Dispose();
			return default;
		}

		public void OnError(Exception error)
		{
			_notifications.Writer.TryComplete(error);
		}

		public void OnNext(TValue value)
		{
			_notifications.Writer.TryWrite(value);
		}

		public void OnCompleted()
		{
			_notifications.Writer.TryComplete();
		}
	}
}
