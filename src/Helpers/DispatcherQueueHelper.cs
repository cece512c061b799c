using System.Diagnostics;
using Microsoft.UI.Dispatching;

namespace pridevio.Helpers;

/// <summary>Ставит действие в очередь UI-потока; исключение действия пишется в лог, а не роняет приложение.</summary>
public static class DispatcherQueueHelper
{
    public static bool TryEnqueue(DispatcherQueue? queue, Action action, string errorContext)
    {
        if (queue is null) return false;
        return queue.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"{errorContext}: {ex}");
            }
        });
    }
}
