/*
 * Marshals toast requests onto the UI dispatcher, so ToastRequested handlers run on the UI thread
 * whichever thread calls Show.
 */
using System.Windows;
using System.Windows.Threading;

namespace VelvoLor.Services;

/// <summary>Raises toast requests on the UI dispatcher.</summary>
public sealed class NotificationService
{
    private readonly Dispatcher _dispatcher;

    public NotificationService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public event Action<string, string, bool, bool>? ToastRequested;

    public void Show(string title, string message, bool isThreat = false, bool force = false)
    {
        // Invoke blocks the caller until the handlers return. With no subscribers, nothing
        // happens.
        _dispatcher.Invoke(() => ToastRequested?.Invoke(title, message, isThreat, force));
    }
}
