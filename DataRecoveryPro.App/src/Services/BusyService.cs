using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.Services;

/// <summary>The one overlay every long operation shows while it runs, with a Cancel button whenever the operation
/// has one — the same visible wait wherever DRE Pro does something that takes time.</summary>
public sealed class BusyService : ObservableObject
{
    /// <summary>Nothing appears for work that finishes this quickly.</summary>
    private static readonly TimeSpan ShowAfter = TimeSpan.FromMilliseconds(180);

    /// <summary>Once shown, it stays at least this long, so an overlay that appears does not blink away.</summary>
    private static readonly TimeSpan ShowAtLeast = TimeSpan.FromMilliseconds(450);

    public static BusyService Current { get; } = new();

    private readonly DispatcherTimer _showTimer;
    private readonly DispatcherTimer _hideTimer;
    private readonly List<Scope> _scopes = [];
    private DateTime _shownAt;
    private bool _isBusy;
    private string _lastMessage = "";
    private ICommand? _cancelCommand;

    private BusyService()
    {
        // The overlay's own show/hide runs on this dispatcher.
        Dispatcher dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // Show waits 180 ms; work that ends before then never shows the overlay.
        _showTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = ShowAfter };
        _showTimer.Tick += (_, _) =>
        {
            _showTimer.Stop();
            // Every scope ended within the delay.
            if (_scopes.Count == 0)
                return; // everything finished inside the threshold — work that is quick is not shown at all
            _shownAt = DateTime.UtcNow;
            IsBusy = true;
        };

        _hideTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            // Work that began again during the minimum-show window keeps the overlay up.
            if (_scopes.Count == 0)
                IsBusy = false;
        };
    }

    /// <summary>
    /// Only this flag drives the overlay; the timers decide when it flips.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>What is happening — the innermost operation's words. Shown large.</summary>
    public string Message => _scopes.Count > 0 ? _scopes[^1].Message : _lastMessage;

    /// <summary>A second line under it.</summary>
    public string Detail => _scopes.Count > 0 ? _scopes[^1].Detail ?? "" : "";

    public bool HasDetail => Detail.Length > 0;

    /// <summary>Shows the overlay for an operation until the returned scope is disposed.
    ///
    /// <para><b>Cancel</b> is offered <i>only when a token source is given</i>.</para></summary>
    public static IDisposable Begin(string message, string? detail = null, CancellationTokenSource? cancel = null) =>
        Current.Push(message, detail, cancel);

    /// <summary>Whether the wait at hand offers <b>Cancel</b> — a token source was passed to <see cref="Begin"/>, and it has not been used.</summary>
    public bool CanCancel => _scopes.Count > 0 && _scopes[^1].Cancel is { } source && !source.IsCancellationRequested;

    /// <summary>Cancels the operation currently shown.</summary>
    public ICommand CancelCommand => _cancelCommand ??= new RelayCommand(_ =>
    {
        // Only the innermost scope can be cancelled.
        if (_scopes.Count == 0 || _scopes[^1].Cancel is not { } source)
            return;
        // The operation may already have disposed its token source.
        try { source.Cancel(); }
        catch (ObjectDisposedException) { }
        Raise(nameof(CanCancel));
    });

    private IDisposable Push(string message, string? detail, CancellationTokenSource? cancel)
    {
        var scope = new Scope(this, message, detail, cancel);
        OnUi(() =>
        {
            _scopes.Add(scope);
            _lastMessage = message;
            RaiseText();
            // New work cancels a pending hide, so the overlay does not blink off and on.
            _hideTimer.Stop();
            // Starting the timer only when neither shown nor already counting keeps the 180 ms
            // measured from the first of several nested operations.
            if (!IsBusy && !_showTimer.IsEnabled)
                _showTimer.Start();
        });
        return scope;
    }

    private void Pop(Scope scope)
    {
        OnUi(() =>
        {
            _scopes.Remove(scope);
            RaiseText();
            if (_scopes.Count > 0)
                return; // an outer operation is still running — the overlay stays, on its own words
            _showTimer.Stop();
            if (!IsBusy)
                return;

            // Example: hidden 200 ms after showing, it waits another 250 ms to reach 450.
            TimeSpan elapsed = DateTime.UtcNow - _shownAt;
            if (elapsed >= ShowAtLeast)
                IsBusy = false;
            else
            {
                _hideTimer.Interval = ShowAtLeast - elapsed;
                _hideTimer.Start();
            }
        });
    }

    private void RaiseText()
    {
        Raise(nameof(Message));
        Raise(nameof(Detail));
        Raise(nameof(HasDetail));
        Raise(nameof(CanCancel));
    }

    /// <summary>
    /// Begin and Dispose may be called off the UI thread; list changes and timer calls are moved
    /// onto the dispatcher.
    /// </summary>
    private void OnUi(Action action)
    {
        Dispatcher dispatcher = _showTimer.Dispatcher;
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    private sealed class Scope(BusyService owner, string message, string? detail, CancellationTokenSource? cancel) : IDisposable
    {
        private int _disposed;

        public string Message { get; } = message;
        public string? Detail { get; } = detail;
        public CancellationTokenSource? Cancel { get; } = cancel;

        public void Dispose()
        {
            // Disposing twice pops the scope only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner.Pop(this);
        }
    }
}
