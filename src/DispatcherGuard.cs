using Avalonia.Threading;

namespace ValdaTec;

/// <summary>
/// Сеть непойманных исключений вокруг UI-диспетчера.
/// </summary>
/// <remarks>
/// Необработанное исключение диспетчера помечается обработанным, пишется
/// в лог, после чего вызывается колбэк владельца. Если подпись исключения
/// совпадает с предыдущей, в лог уходит только короткая строка о повторе.
/// </remarks>
internal static class DispatcherGuard
{
    private static string? _last;

    /// <returns>Действие для отписки.</returns>
    public static Action Install(Dispatcher dispatcher, Action onError)
    {
        void Handler(object? _, DispatcherUnhandledExceptionEventArgs e)
        {
            Record(e.Exception);
            // Marking it handled keeps the dispatcher from rethrowing, so the app keeps running
            // after the error is logged.
            e.Handled = true;
            // A throwing callback is swallowed so it cannot raise a second unhandled error from
            // inside this handler.
            try
            {
                onError();
            }
            catch
            {
            }
        }

        dispatcher.UnhandledException += Handler;
        // Removes the same local handler instance, so only this subscription is undone.
        return () => dispatcher.UnhandledException -= Handler;
    }

    internal static void Record(Exception ex)
    {
        string signature = Signature(ex);
        // Only the latest signature is kept, so errors that alternate are each logged in full.
        if (signature == _last)
        {
            CrashLog.Note("Dispatcher: повтор — " + signature);
            return;
        }

        _last = signature;
        CrashLog.Write("Dispatcher", ex);
    }

    internal static string Signature(Exception ex)
    {
        // Uses the top stack frame only; a missing trace gives an empty part.
        string top = ex.StackTrace?.Split('\n', 2)[0].Trim() ?? "";
        return $"{ex.GetType().Name}: {ex.Message} {top}";
    }
}
