/*
 * Remembers and restores each window's position, size and maximized state under a key. Setting the
 * MemoryKey attached property or calling Attach creates a per-window Registration, kept in a
 * private attached property. When the native handle exists, the Registration reads the saved
 * placement, applies it through the environment and geometry helpers, and shrinks the min and max
 * limits to fit the chosen monitor. Afterwards, moves, resizes, state changes and two window
 * messages recapture the bounds, and a 500 ms timer that restarts on each change batches writes to
 * the store. Closing writes at once and detaches, and Initialize must run before the MemoryKey
 * path or the short Attach overload does anything.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

public sealed record WindowPlacementSnapshot(PlacementBounds NormalBounds, WindowState State);

public sealed record PlacementBounds(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;

    /// <summary>
    /// Rejects NaN and infinities, non-positive sizes, and sizes or offsets beyond fixed limits, so
    /// a stored record with Width 0 or Left 1e9 is treated as absent rather than applied.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(Left)
        && double.IsFinite(Top)
        && double.IsFinite(Width)
        && double.IsFinite(Height)
        && Width > 0
        && Height > 0
        && Width <= 100_000
        && Height <= 100_000
        && Math.Abs(Left) <= 1_000_000
        && Math.Abs(Top) <= 1_000_000;
}

public static class WindowPlacement
{
    public static readonly DependencyProperty MemoryKeyProperty =
        DependencyProperty.RegisterAttached(
            "MemoryKey",
            typeof(string),
            typeof(WindowPlacement),
            new PropertyMetadata(null, MemoryKeyChanged));

    private static readonly DependencyProperty RegistrationProperty =
        DependencyProperty.RegisterAttached(
            "Registration",
            typeof(Registration),
            typeof(WindowPlacement));

    /// <summary>
    /// Both stay null until Initialize runs; until then, the attached-property path and the short
    /// Attach overload silently do nothing.
    /// </summary>
    private static IWindowPlacementStore? _store;
    private static IWindowPlacementEnvironment? _environment;

    public static void Initialize(
        IWindowPlacementStore? store = null,
        IWindowPlacementEnvironment? environment = null)
    {
        // With no arguments this uses the JSON store at its default path and the native
        // environment; calling it again affects only later attachments, because existing
        // registrations keep the instances they were given.
        _store = store ?? new JsonWindowPlacementStore(JsonWindowPlacementStore.DefaultPath);
        _environment = environment ?? new NativeWindowPlacementEnvironment();
    }

    public static void SetMemoryKey(DependencyObject target, string? value) =>
        target.SetValue(MemoryKeyProperty, value);

    public static string? GetMemoryKey(DependencyObject target) =>
        (string?)target.GetValue(MemoryKeyProperty);

    /// <summary>
    /// Only windows take part; any earlier registration is disposed before the new key attaches,
    /// and setting the key to null just detaches.
    /// </summary>
    private static void MemoryKeyChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not Window window)
        {
            return;
        }

        (window.GetValue(RegistrationProperty) as Registration)?.Dispose();
        if (args.NewValue is string key)
        {
            Attach(window, key);
        }
    }

    /// <summary>
    /// The registration handle is discarded here, but it stays reachable through the attached
    /// property and disposes itself when the window closes.
    /// </summary>
    public static void Attach(Window window, string key, bool positionOnly = false)
    {
        if (_store is not null && _environment is not null)
        {
            Attach(window, key, _store, _environment, positionOnly);
        }
    }

    public static IDisposable Attach(
        Window window,
        string key,
        IWindowPlacementStore store,
        IWindowPlacementEnvironment environment,
        bool positionOnly = false)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(environment);
        // The key is checked before anything is disposed or hooked, so a rejected key leaves an
        // existing registration intact.
        if (!JsonWindowPlacementStore.IsSafeKey(key))
        {
            throw new ArgumentException("Use uma chave estável da janela, sem títulos ou identificadores de registos.", nameof(key));
        }
        (window.GetValue(RegistrationProperty) as Registration)?.Dispose();
        var registration = new Registration(window, key, store, environment, positionOnly);
        window.SetValue(RegistrationProperty, registration);
        return registration;
    }

    private sealed class Registration : IDisposable
    {
        private readonly Window _window;
        private readonly string _key;
        private readonly IWindowPlacementStore _store;
        private readonly IWindowPlacementEnvironment _environment;
        private readonly bool _explicitPositionOnly;
        private readonly DispatcherTimer _saveTimer;
        private double _originalMinWidth;
        private double _originalMinHeight;
        private double _originalMaxWidth;
        private double _originalMaxHeight;
        private RememberedWindowState _lastState = RememberedWindowState.Normal;
        private RememberedWindowPlacement? _latest;
        private RememberedWindowPlacement? _pendingPosition;
        private HwndSource? _source;
        private bool _applying;
        private bool _disposed;
        private bool _ready;
        private bool _positionOnly;

        public Registration(
            Window window,
            string key,
            IWindowPlacementStore store,
            IWindowPlacementEnvironment environment,
            bool positionOnly)
        {
            _window = window;
            _key = key;
            _store = store;
            _environment = environment;
            _explicitPositionOnly = positionOnly;
            // Background priority queues the save tick behind input and rendering work on the
            // window's own dispatcher.
            _saveTimer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _saveTimer.Tick += SaveTick;

            window.SourceInitialized += SourceInitialized;
            window.ContentRendered += ContentRendered;
            window.LocationChanged += Changed;
            window.SizeChanged += SizeChanged;
            window.StateChanged += Changed;
            window.Closing += Closing;
            window.Closed += Closed;

            // A window whose handle already exists has already raised SourceInitialized, so
            // initialization runs now instead of waiting for an event that will not come again.
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            {
                InitializeSource();
            }
        }

        private PlacementConstraints Constraints => new(
            _originalMinWidth,
            _originalMinHeight,
            _originalMaxWidth,
            _originalMaxHeight);

        private void SourceInitialized(object? sender, EventArgs args) => InitializeSource();

        private void InitializeSource()
        {
            // The _ready flag makes this run once, even though both the constructor and the event
            // can reach it.
            if (_ready || _disposed)
            {
                return;
            }

            _ready = true;
            // Windows sized to their content or without resizing restore only their position, so
            // their own sizing rules are not overridden by a stored size.
            _positionOnly = _explicitPositionOnly
                || _window.SizeToContent != SizeToContent.Manual
                || _window.ResizeMode == ResizeMode.NoResize;
            _originalMinWidth = _window.MinWidth;
            _originalMinHeight = _window.MinHeight;
            // A maximum within 1 unit of the primary work area counts as unbounded: a MaxWidth of
            // 1920 against a 1920.4-wide work area becomes infinity, so later refits can follow
            // another monitor's width.
            _originalMaxWidth = Near(_window.MaxWidth, SystemParameters.WorkArea.Width)
                ? double.PositiveInfinity
                : _window.MaxWidth;
            _originalMaxHeight = Near(_window.MaxHeight, SystemParameters.WorkArea.Height)
                ? double.PositiveInfinity
                : _window.MaxHeight;
            _source = HwndSource.FromHwnd(new WindowInteropHelper(_window).Handle);
            _source?.AddHook(WindowMessage);

            var saved = _store.Read(_key);
            if (saved is not null && saved.IsValid)
            {
                // Position-only windows wait for ContentRendered so their content-driven size
                // exists before the position is resolved.
                if (_positionOnly)
                {
                    _pendingPosition = saved;
                }
                else
                {
                    Apply(saved, restoreState: true);
                }
            }
            else
            {
                FitConstraints(ChooseCurrentMonitor());
            }

            // While a position is pending, this capture records nothing, so the window's initial
            // position cannot overwrite the saved one.
            Capture();
            // If the window is already loaded, ContentRendered may have fired already, so the
            // pending position is applied through a queued call instead.
            if (_window.IsLoaded && _pendingPosition is not null)
            {
                _window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ContentRendered(_window, EventArgs.Empty));
            }
        }

        private void ContentRendered(object? sender, EventArgs args)
        {
            if (_disposed)
            {
                return;
            }

            if (_pendingPosition is { } position)
            {
                // Clearing the pending value before Apply lets the Capture that follows record
                // real bounds again.
                _pendingPosition = null;
                Apply(position, restoreState: true);
            }
            RepairDisplay();
            Capture();
            ScheduleSave();
        }

        private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            // The hook never sets handled and returns zero, so normal processing of these messages
            // continues; the repair is queued at Loaded priority and checks _disposed again when
            // it runs.
            if (message is 0x007E or 0x02E0 && !_disposed)
            {
                _window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    if (!_disposed)
                    {
                        RepairDisplay();
                        Capture();
                        ScheduleSave();
                    }
                });
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Infinite or NaN values never count as near, so an unbounded maximum stays unbounded.
        /// </summary>
        private static bool Near(double a, double b) => double.IsFinite(a) && Math.Abs(a - b) < 1;

        private PlacementMonitor? ChooseCurrentMonitor()
        {
            var monitors = _environment.GetMonitors(_window).Where(static m => m.IsValid).ToArray();
            if (monitors.Length == 0)
            {
                return null;
            }
            // Picks the monitor nearest the window's current normal bounds, falling back to the
            // primary monitor and then the first valid one when those bounds are missing or
            // invalid.
            var bounds = _environment.Capture(_window)?.NormalBounds;
            return bounds is not null && bounds.IsValid
                ? WindowPlacementGeometry.Nearest(bounds, monitors)
                : monitors.FirstOrDefault(static m => m.Primary) ?? monitors[0];
        }

        private void FitConstraints(PlacementMonitor? monitor)
        {
            if (monitor is null)
            {
                return;
            }
            // The work area is divided by the monitor scale: a 2560-wide work area at ScaleX 2
            // gives 1280, so an original MinWidth of 1400 drops to 1280 and MaxWidth becomes 1280.
            var width = monitor.WorkArea.Width / monitor.ScaleX;
            var height = monitor.WorkArea.Height / monitor.ScaleY;
            _window.MinWidth = Math.Min(_originalMinWidth, width);
            _window.MinHeight = Math.Min(_originalMinHeight, height);
            // Taking the larger of the new minimum and the capped maximum keeps Max at or above
            // Min.
            _window.MaxWidth = Math.Max(_window.MinWidth, Math.Min(_originalMaxWidth, width));
            _window.MaxHeight = Math.Max(_window.MinHeight, Math.Min(_originalMaxHeight, height));
        }

        private void Apply(RememberedWindowPlacement saved, bool restoreState)
        {
            var monitors = _environment.GetMonitors(_window);
            if (!monitors.Any(static m => m.IsValid))
            {
                return;
            }
            // An explicit Width wins, an unset NaN Width falls back to the rendered size, and a
            // size of 0 is passed on as null.
            var currentWidth = double.IsFinite(_window.Width) ? _window.Width : _window.ActualWidth;
            var currentHeight = double.IsFinite(_window.Height) ? _window.Height : _window.ActualHeight;
            var resolved = WindowPlacementGeometry.Resolve(
                saved,
                monitors,
                Constraints,
                currentWidth > 0 ? currentWidth : null,
                currentHeight > 0 ? currentHeight : null,
                _positionOnly);
            // The flag makes the Changed handler and Capture ignore the moves and resizes raised
            // while the placement is being applied.
            _applying = true;
            try
            {
                FitConstraints(resolved.Monitor);
                _environment.Apply(_window, resolved, _positionOnly, restoreState);
                _lastState = resolved.State;
                // The saved record, not the resolved one, becomes the latest value, so closing
                // before any move writes back what was read.
                _latest = saved;
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// When the display changes, this refits the limits. A normal window lying more than 1 unit
        /// outside its monitor's work area then has its current bounds re-applied with restoreState
        /// false, so its state is not changed.
        /// </summary>
        private void RepairDisplay()
        {
            if (_applying || !_ready || _window.WindowState == WindowState.Minimized)
            {
                return;
            }
            var snapshot = _environment.Capture(_window);
            var monitor = ChooseCurrentMonitor();
            if (snapshot is null || monitor is null)
            {
                return;
            }

            _applying = true;
            try
            {
                FitConstraints(monitor);
            }
            finally
            {
                _applying = false;
            }

            // Maximized windows get refitted limits but are not moved.
            if (_window.WindowState != WindowState.Normal)
            {
                return;
            }

            var bounds = snapshot.NormalBounds;
            var work = monitor.WorkArea;
            if (bounds.Left < work.Left - 1
                || bounds.Top < work.Top - 1
                || bounds.Right > work.Right + 1
                || bounds.Bottom > work.Bottom + 1)
            {
                Apply(
                    WindowPlacementGeometry.Capture(bounds, monitor, _lastState),
                    restoreState: false);
            }
        }

        private void Capture()
        {
            if (!_ready || _disposed || _applying || _pendingPosition is not null)
            {
                return;
            }
            // A minimized window keeps the previously remembered state, so a window minimized from
            // maximized is still stored as maximized.
            if (_window.WindowState != WindowState.Minimized)
            {
                _lastState = _window.WindowState == WindowState.Maximized
                    ? RememberedWindowState.Maximized
                    : RememberedWindowState.Normal;
            }
            var snapshot = _environment.Capture(_window);
            if (snapshot?.NormalBounds is not { IsValid: true } bounds)
            {
                return;
            }
            var monitors = _environment.GetMonitors(_window);
            if (!monitors.Any(static m => m.IsValid))
            {
                return;
            }
            var monitor = WindowPlacementGeometry.Nearest(snapshot.NormalBounds, monitors);
            _latest = WindowPlacementGeometry.Capture(
                snapshot.NormalBounds,
                monitor,
                _positionOnly ? RememberedWindowState.Normal : _lastState);
        }

        private void Changed(object? sender, EventArgs args)
        {
            if (!_applying)
            {
                Capture();
                ScheduleSave();
            }
        }

        private void SizeChanged(object sender, SizeChangedEventArgs args) => Changed(sender, args);

        private void Closing(object? sender, System.ComponentModel.CancelEventArgs args) => Capture();

        /// <summary>
        /// Stopping before starting restarts the interval, so a drag that raises many events writes
        /// once, 500 ms after the last change.
        /// </summary>
        private void ScheduleSave()
        {
            if (_ready && !_disposed)
            {
                _saveTimer.Stop();
                _saveTimer.Start();
            }
        }

        private void SaveTick(object? sender, EventArgs args)
        {
            // Stopping here makes each scheduled save fire only once.
            _saveTimer.Stop();
            Save();
        }

        private void Save()
        {
            if (_latest is not null)
            {
                _store.TryWrite(_key, _latest);
            }
        }

        private void Closed(object? sender, EventArgs args)
        {
            // Writes at once instead of waiting for the timer, using bounds Closing just captured,
            // then detaches.
            Save();
            Dispose();
        }

        public void Dispose()
        {
            // Repeated calls do nothing; once _disposed is set, queued callbacks and late handlers
            // also return early.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _saveTimer.Stop();
            _saveTimer.Tick -= SaveTick;
            _source?.RemoveHook(WindowMessage);
            _source = null;
            _window.SourceInitialized -= SourceInitialized;
            _window.ContentRendered -= ContentRendered;
            _window.LocationChanged -= Changed;
            _window.SizeChanged -= SizeChanged;
            _window.StateChanged -= Changed;
            _window.Closing -= Closing;
            _window.Closed -= Closed;
            // The property is cleared only while it still points to this instance.
            if (ReferenceEquals(_window.GetValue(RegistrationProperty), this))
            {
                _window.ClearValue(RegistrationProperty);
            }
        }
    }
}
