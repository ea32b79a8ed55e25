/*
 * Holds a current value and notifies subscribers when it changes, like ObservableStream but
 * remembering the latest value. Updates, Trigger, Subscribe and Dispose all run under one lock, so
 * value changes and notifications happen in a single order and observers are called while the lock
 * is held. After Dispose, updates throw, but Current stays readable and new subscribers can still
 * get it before OnCompleted.
 */
using System.Collections.Generic;
using System.Threading;
using Eltador.Integration.Utils;

namespace Eltador.Integration.Reactivity
{
	public sealed partial class ObservableValue<T> : IObservableValue<T>, IDisposable
	{
		private readonly Lock _lock;
		private readonly List<IObserver<T>> _observers;
		private bool _completed;

		public ObservableValue(T value)
		{
			_lock = new Lock();
			_observers = [];
			Current = value;
		}
        
		public static ObservableValue<T> Completed(T value)
		{
			// Creates a finished value: it cannot be updated, yet an immediate subscription still
			// receives value before OnCompleted.
			return new ObservableValue<T>(value) { _completed = true };
		}

		public T Current { get; private set; }

		public T Update(T value, bool silent = false)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer receive updates.");
			}

			this.UpdateCore(value, silent);
			return value;
		}

		public T Update(Func<T, T> update, bool silent = false)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer receive updates.");
			}

			// Read and write happen under the same lock, so concurrent updates are not lost: with
			// Current 4, Update(x => x + 1) stores, sends and returns 5.
			T value = update(Current);

			this.UpdateCore(value, silent);
			return value;
		}
		
		public T Update<TWith>(TWith with, Func<T, TWith, T> update, bool silent = false)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer receive updates.");
			}

			T value = update(Current, with);

			this.UpdateCore(value, silent);
			return value;
		}

		/// <summary>
		/// Re-sends Current to every observer without changing it, for example after a silent
		/// update.
		/// </summary>
		public void Trigger()
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				throw new InvalidOperationException("The stream has already been completed and can no longer trigger updates.");
			}

			T value = Current;
			
			// A copy is enumerated, so an observer may unsubscribe from inside OnNext.
			foreach (IObserver<T> observer in _observers.ToArray())
			{
				observer.OnNext(value);
			}
		}

		private void UpdateCore(T value, bool silent)
		{
			Current = value;
			
			// A silent update changes Current without notifying; observers see it only at their
			// next notification or through Trigger.
			if (silent)
			{
				return;
			}

			foreach (IObserver<T> observer in _observers.ToArray())
			{
				observer.OnNext(value);
			}
		}

		public IDisposable Subscribe(IObserver<T> observer)
        {
	        return this.Subscribe(observer, false);
        }
		
		public IDisposable Subscribe(IObserver<T> observer, bool immediate)
		{
			using Lock.Scope scope = _lock.EnterScope();
            
			if (_completed)
			{
				if (immediate)
				{
					observer.OnNext(Current);
				}
				
				observer.OnCompleted();
				return EmptyDisposable.Instance;
			}
			else
			{
				// The observer is added before the immediate OnNext, and both happen under the
				// lock, so no update can fall between the initial value and the first change
				// notification.
				_observers.Add(observer);
				
				if (immediate)
				{
					observer.OnNext(Current);
				}
				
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
			private readonly ObservableValue<T> _observable;
			private readonly IObserver<T> _observer;

			public Subscription(ObservableValue<T> observable, IObserver<T> observer)
			{
				_observable = observable;
				_observer = observer;
			}

			public void Dispose()
			{
				// Disposing after completion does nothing, because Unsubscribe returns early once
				// the value is completed.
				_observable.Unsubscribe(_observer);
			}
		}
	}
}
