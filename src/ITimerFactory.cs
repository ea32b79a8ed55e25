/*
 * Abstracts timer creation so callers obtain an ITimer from a factory.
 */
namespace Eltador.Integration;

public interface ITimerFactory
{
    ITimer Create(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period);
}
