/*
 * Entry points for consuming observables: conversion to an async enumerable or enumerator, and
 * ForEach overloads that wrap delegates in an ActionObserver and return the IDisposable from the
 * observable's Subscribe.
 */
using System.Runtime.CompilerServices;
using Eltador.Integration.Utils;

namespace Eltador.Integration.Reactivity
{
	public static class ObservableExtensions
	{
		public static ObservableAsyncEnumerable<TValue> ToAsyncEnumerable<TValue>(this IObservable<TValue> observable)
		{
			return new ObservableAsyncEnumerable<TValue>(observable);
		}

		public static ObservableAsyncEnumerator<TValue> GetAsyncEnumerator<TValue>(this IObservable<TValue> observable, CancellationToken cancellationToken = default)
		{
			return new ObservableAsyncEnumerator<TValue>(observable, cancellationToken);
		}
		
		/// <summary>
		/// When several ForEach overloads fit a call, the one with the highest priority value is
		/// chosen, from 3 here down to 0.
		/// </summary>
		[OverloadResolutionPriority(3)]
		public static IDisposable ForEach<TValue>(this IObservable<TValue> observable, Action<TValue>? onNext = null, Action<Exception>? onError = null, Action? onComplete = null)
		{
			return observable.Subscribe(new ActionObserver<TValue>(onNext, onError, onComplete));
		}

		/// <summary>
		/// The with argument is handed to each callback, letting callers pass state explicitly
		/// instead of capturing it in a closure.
		/// </summary>
		[OverloadResolutionPriority(2)]
		public static IDisposable ForEach<TWith, TValue>(this IObservable<TValue> observable, TWith with, Action<TWith, TValue>? onNext = null, Action<TWith, Exception>? onError = null, Action<TWith>? onComplete = null)
		{
			return observable.Subscribe(new ActionObserver<TWith, TValue>(with, onNext, onError, onComplete));
		}

		/// <summary>
		/// Passing immediate forwards to IObservableValue's two-argument Subscribe; a call that
		/// sets it can only bind to this overload or the one below.
		/// </summary>
		[OverloadResolutionPriority(1)]
		public static IDisposable ForEach<TValue>(this IObservableValue<TValue> observable, Action<TValue>? onNext = null, Action<Exception>? onError = null, Action? onComplete = null, bool immediate = false)
		{
			return observable.Subscribe(new ActionObserver<TValue>(onNext, onError, onComplete), immediate);
		}

		[OverloadResolutionPriority(0)]
		public static IDisposable ForEach<TWith, TValue>(this IObservableValue<TValue> observable, TWith with, Action<TWith, TValue>? onNext = null, Action<TWith, Exception>? onError = null, Action<TWith>? onComplete = null, bool immediate = false)
		{
			return observable.Subscribe(new ActionObserver<TWith, TValue>(with, onNext, onError, onComplete), immediate);
		}
	}
}
