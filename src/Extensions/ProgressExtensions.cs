/*
 * Builds IProgress<T> adapters that sit in front of another reporter. Each adapter's Report
 * reshapes or rescales the incoming value and passes it on to the wrapped target, so reports can
 * be chained through several layers. CreateRange maps values onto a numeric sub-range. The
 * CreateSource overloads either transform the value or hand it, together with the target, to a
 * callback, and the single-argument CreateSource wraps a bare delegate.
 */
using System.Numerics;

namespace Eltador.Integration.Extensions;

public static partial class Progress
{
    public static IProgress<T> CreateRange<T>(
        this IProgress<T> target,
        T min,
        T max)
        where T : INumber<T>
    {
        return new ProgressRange<T>(target, min, max);
    }
    
    public static IProgress<TSource> CreateSource<TSource>(
        this IProgress<TSource> target,
        Func<TSource, TSource> transform)
    {
        return new ProgressTransform<TSource, TSource>(target, transform);
    }
    
    /// <summary>
    /// Changes the reported type: a source of TSource values feeds a target that expects TTarget,
    /// with transform converting each report.
    /// </summary>
    public static IProgress<TSource> CreateSource<TSource, TTarget>(
        this IProgress<TTarget> target,
        Func<TSource, TTarget> transform)
    {
        return new ProgressTransform<TSource, TTarget>(target, transform);
    }
    
    public static IProgress<TSource> CreateSource<TSource>(
        this IProgress<TSource> target,
        Action<IProgress<TSource>, TSource> report)
    {
        return new ProgressAction<TSource, TSource>(target, report);
    }

    /// <summary>
    /// The callback receives the target itself, so for each incoming report it may report several
    /// values, none, or a computed one.
    /// </summary>
    public static IProgress<TSource> CreateSource<TSource, TTarget>(
        this IProgress<TTarget> target,
        Action<IProgress<TTarget>, TSource> report)
    {
        return new ProgressAction<TSource, TTarget>(target, report);
    }

    public static IProgress<TValue> CreateSource<TValue>(Action<TValue> report)
    {
        return new ProgressAction<TValue>(report);
    }

    /// <summary>
    /// Reports value mapped linearly into min..max: 0 gives min and 1 gives max.
    /// </summary>
    public static void ReportLerp<T>(this IProgress<T> target, T value, T min, T max) where T : INumber<T>
    {
        // For min 10, max 30 and value 0.5 this reports 10 + 20 * 0.5 = 20; values outside 0..1
        // are not clamped and land outside the range.
        target.Report(min + (max - min) * value);
    }

    private class ProgressTransform<TSource, TTarget> : IProgress<TSource>
    {
        private IProgress<TTarget> _target;
        private Func<TSource, TTarget> _transform;
        
        public ProgressTransform(IProgress<TTarget> target, Func<TSource, TTarget> transform)
        {
            _target = target;
            _transform = transform;
        }

        public void Report(TSource value) => _target.Report(_transform(value));
    }

    private class ProgressRange<T> : IProgress<T> where T : INumber<T>
    {
        private IProgress<T> _target;
        private T _min, _max;
        
        public ProgressRange(IProgress<T> target, T min, T max) => (_target, _min, _max) = (target, min, max);

        /// <summary>
        /// Every value reported here is rescaled through ReportLerp with the stored bounds before
        /// it reaches the wrapped target.
        /// </summary>
        public void Report(T value) => _target.ReportLerp(value, _min, _max);
    }
    
    private class ProgressAction<TSource, TTarget> : IProgress<TSource>
    {
        private IProgress<TTarget> _target;
        private Action<IProgress<TTarget>, TSource> _action;
        
        public ProgressAction(IProgress<TTarget> target, Action<IProgress<TTarget>, TSource> report) => (_target, _action) = (target, report);

        public void Report(TSource value) => _action(_target, value); 
    }
    
    private class ProgressAction<TSource> : IProgress<TSource>
    {
        private Action<TSource> _action;

        public ProgressAction(Action<TSource> report) => _action = report;

        public void Report(TSource value) => _action(value);
    }
}
