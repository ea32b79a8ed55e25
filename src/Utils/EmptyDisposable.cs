namespace Eltador.Integration.Utils
{
  /// <summary>
  /// Shared do-nothing disposable for places that must return an IDisposable.
  /// </summary>
  public sealed class EmptyDisposable : IDisposable
  {
    public static IDisposable Instance { get; } = new EmptyDisposable();

    private EmptyDisposable()
    {
      // Don't create an instance. Use Instance.
    }

    public void Dispose()
    {
      // Do nothing.
    }
  }
}
