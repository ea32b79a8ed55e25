/*
 * Creates a plain threading timer from the arguments and keeps no record of it.
 */
using System.Threading;
namespace Eltador.Integration
{
  public class NativeTimerFactory : ITimerFactory
  {
    public ITimer Create(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
    {
      return new Timer(callback, state, dueTime, period);
    }
  }
}
