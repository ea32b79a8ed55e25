/*
 * Creates real threading timers and records each with its callback's type, method name and
 * requested period, so a timer can be found later by type, method or instance. Lookups return the
 * first match in creation order and throw if none matches. Reset only forgets the records; the
 * timers keep running.
 */
using System.Threading;
namespace Eltador.Integration
{
  public class MappedNativeTimerFactory : ITimerFactory
  {
    private readonly List<(Type Type, string MethodName, ITimer Timer, TimeSpan Period)> _timers = new();
    public ITimer GetTimer(Type type)
    {
      return _timers.First(t => t.Type == type).Timer;
    }

    public ITimer GetTimer<T>()
    {
      return _timers.First(t => t.Type == typeof(T)).Timer;
    }

    public ITimer GetTimer(Type type, string methodName)
    {
      return _timers.First(t => t.Type == type && t.MethodName == methodName).Timer;
    }

    public ITimer GetTimer<T>(string methodName)
    {
      return _timers.First(t => t.Type == typeof(T) && t.MethodName == methodName).Timer;
    }
    public TimeSpan GetOriginalPeriodForTimer(ITimer timer)
    {
      return _timers.First(t => t.Timer == timer).Period;
    }

    public ITimer Create(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
    {
      var timer = new Timer(callback, state, dueTime, period);
      // A callback with no declaring type falls back to the state's type, which is itself null
      // when state is null.
      var type = callback.Method.DeclaringType ?? state?.GetType();
      var methodName = callback.Method.Name;
      _timers.Add((type, methodName, timer, period));
      return timer;
    }

    public void Reset()
    {
      _timers.Clear();
    }
  }
}
