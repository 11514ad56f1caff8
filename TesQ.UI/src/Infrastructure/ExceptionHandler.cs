namespace TesQ.UI.Infrastructure;

/// <summary>
/// The global exception dispatcher: a handler per exception type, the nearest registered base type
/// wins, and the fallback takes the rest.
/// </summary>
public sealed class ExceptionHandler
{
    public static ExceptionHandler Instance { get; } = new();

    private readonly Dictionary<Type, Action<Exception>> _handlers = new();
    private Action<Exception>? _fallback;

    public ExceptionHandler Register<TException>(Action<TException> handler) where TException : Exception
    {
        _handlers[typeof(TException)] = ex => handler((TException)ex);
        return this;
    }

    public ExceptionHandler WithFallback(Action<Exception> handler)
    {
        _fallback = handler;
        return this;
    }

    public void Handle(Exception ex)
    {
        for (var type = ex.GetType(); type != null; type = type.BaseType)
        {
            if (_handlers.TryGetValue(type, out var handler))
            {
                handler(ex);
                return;
            }
        }
        _fallback?.Invoke(ex);
    }
}

public static class ExceptionExtensions
{
    /// <summary>Reports the exception through the handler registered for its type.</summary>
    public static void Handling(this Exception ex) => ExceptionHandler.Instance.Handle(ex);

    /// <summary>Swallows an exception that the caller has judged harmless.</summary>
    public static void Ignore(this Exception ex) { }
}
