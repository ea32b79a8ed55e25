/*
 * A hot, lock-guarded broadcast stream: Push hands a value to every current subscriber, and
 * nothing is stored for later subscribers. All pushes, subscriptions and completion go through one
 * lock, so observers are notified one push at a time and while the lock is held. Dispose completes
 * the stream once, sending OnCompleted to everyone and refusing further pushes; subscribing after
 * that gets OnCompleted at once.
 */
using System.Threading;
using Eltador.Integration.Utils;

namespace Eltador.Integration.Reactivity
{
	// NOTE: https://github.com/dotnet/reactive/blob/main/Ix.NET/Source/System.Interactive.Async/Sources/Subject.cs
	// NOTE: https://github.com/ReactiveX/IxJS/blob/master/src/asynciterable/operators/subject.ts
	// NOTE: https://github.com/ReactiveX/IxJS/blob/master/src/asynciterable/operators/behaviorsubject.ts
	public sealed class ObservableStream<T> : IObservable<T>
	{
		private readonly Lock _lock = new Lock();
		private readonly List<IObserver<T>> _observers = [];
		private bool _completed;
    
		public static ObservableStream<T> Empty
		{
			get
			{
				// A stream that starts completed: any subscriber receives only OnCompleted, and
				// Push throws.
				return new ObservableStream<T>() { _completed = true };
			}
		}

		public T Push(T value)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer receive values.");
			}

			this.UpdateCore(value);
			return value;
		}

		public T Push(Func<T> factory)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer receive values.");
			}

			// The factory runs inside the lock and only after the completed check, so it is never
			// called for a finished stream, and its value goes out before any other push.
			T value = factory();

			this.UpdateCore(value);
			return value;
		}

		public T Push<TWith>(TWith with, Func<TWith, T> factory)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer receive values.");
			}

			T value = factory(with);

			this.UpdateCore(value);
			return value;
		}

		private void UpdateCore(T value)
		{
			// A copy is enumerated, so an observer may subscribe or unsubscribe from inside OnNext
			// on the same thread; the change applies from the next push.
			foreach (IObserver<T> observer in _observers.ToArray())
			{
				observer.OnNext(value);
			}
		}

		public IDisposable Subscribe(IObserver<T> observer)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			// Late subscribers to a completed stream are told at once and get EmptyDisposable,
			// since there is no list entry to remove.
			if (_completed)
			{
				observer.OnCompleted();
				return EmptyDisposable.Instance;
			}
			else
			{
				_observers.Add(observer);
				return new Subscription(this, observer);
			}
		}

		private void Unsubscribe(IObserver<T> observer)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				return;
			}
			else
			{
				// Remove drops one matching entry, so an observer subscribed twice stays until
				// both subscriptions are disposed; after completion the list is already empty and
				// nothing is done.
				_observers.Remove(observer);
			}
		}
        
		public void Dispose()
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				return;
			}
			else
			{
				_completed = true;
				
				foreach (IObserver<T> observer in _observers)
				{
					observer.OnCompleted();
				}
				
				_observers.Clear();
			}
		}

		private readonly struct Subscription : IDisposable
		{
			private readonly ObservableStream<T> _observable;
			private readonly IObserver<T> _observer;

			public Subscription(ObservableStream<T> observable, IObserver<T> observer)
			{
				_observable = observable;
				_observer = observer;
			}

			public void Dispose()
			{
				_observable.Unsubscribe(_observer);
			}
		}
	}
}
