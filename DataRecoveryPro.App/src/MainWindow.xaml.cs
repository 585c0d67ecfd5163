using System;
using System.Linq;
using System.ComponentModel;
using DataRecoveryPro.Core.Licensing;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

/// <summary>
/// The borderless main window. MVVM holder, but code-behind still does what code-behind is good
/// at and XAML cannot: dragging, minimise/maximise, close, window shortcuts, device notifications,
/// and the confirmation before closing the app.
/// </summary>
public partial class MainWindow : Window
{
    // The window opens at this size unless the startup asks for another, and toggles back to it
    // from the fitted work area.
    private const double DefaultWidth = 1280, DefaultHeight = 800;

    private readonly MainViewModel _shell;
    private bool _closeConfirmed;
    private bool _isFilled;                    // currently fitted to the work area rather than centred at 1280
    private Rect? _beforeFullScreen;           // bounds saved while the preview has the monitor
    private bool _wasTopmost;

    public MainWindow()
    {
        InitializeComponent();
        _shell = new MainViewModel();
        DataContext = _shell;
        _shell.OnPageShown(_shell.CurrentPage);                 // build the opening screen

        // Announce device arrival and removal: a drive plugged in mid-session appears without
        // pressing anything, and one pulled mid-scan is noticed.
        SourceInitialized += (_, _) =>
        {
            // The hook is added here because the window handle only exists once SourceInitialized
            // has fired; in the constructor it would still be zero.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(DeviceChangeHook);

            // Centre on the screen when it opens, not only when it is made smaller.
            var size = App.StartupSize ?? new Size(DefaultWidth, DefaultHeight);
            WindowPlacement.CentreAt(this, size.Width, size.Height);

            // A second copy belongs under the first, one step down, rather than exactly on it:
            // placed identically, "open a new window" looks like it did nothing. Cycled so a long run
            // of copies stays on screen.
            if (!AppInstance.IsFirst)
            {
                // Offsets step by 36 px per copy and wrap after eight, so window number 9 lands
                // where number 1 does; number 3 moves 72 px right and down.
                var step = 36 * ((AppInstance.Number - 1) % 8);
                var area = SystemParameters.WorkArea;
                // The offset is capped so the right edge stays inside the work area, and the Max
                // keeps Left at least at the area's left edge when the window is wider than the
                // area.
                Left = Math.Min(Left + step, Math.Max(area.Left, area.Right - ActualWidth));
                // The same clamp vertically: the bottom edge stays in the work area, and Top never
                // goes above the area's top.
                Top = Math.Min(Top + step, Math.Max(area.Top, area.Bottom - ActualHeight));
            }
        };

        // A second copy carries its window number in the title, so the copies on screen can be told
        // apart, and keeps it in the current language.
        if (!AppInstance.IsFirst)
        {
            Localize();
            // Language changes may arrive off the UI thread, so the title is reset through the
            // dispatcher.
            Loc.Instance.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(Localize);
        }

        // Both the view model and the chips learn the new width on every resize.
        SizeChanged += (_, e) => { _shell.OnWindowWidth(e.NewSize.Width); FitChips(e.NewSize.Width); };

        // Toggling demo mode changes no width, so FitChips, which only re-asks on a width change,
        // would leave the chips sized for the other mode until the user happens to resize the
        // window. Re-asked here as well.
        DemoMode.Changed += () => FitChips(ActualWidth);

        Loaded += async (_, _) =>
        {
            // Onboarding is offered first; the tour is queued at ApplicationIdle only when
            // onboarding did not open, so the two never overlap.
            _shell.Onboarding.ShowIfFirstRun();     // before the tour: one walkthrough at a time
            if (!_shell.Onboarding.IsOpen)
                await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, _shell.Tour.ShowOnLaunch);

            // A file handed over on the command line (a double-click on an associated file,
            // `Open with', Recent Files) opens straight into Recover.
            var opened = App.StartupFile;
            if (opened is not null)
            {
                // The page switches before the file loads, so Recover is on screen while
                // OpenFileAsync runs.
                _shell.CurrentPage = "Recover";
                await _shell.Recover.OpenFileAsync(opened);
            }
        };

        // Give the preview the whole monitor while it is full screen, and restore the window after.
        _shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.IsPreviewFullScreen)) PlaceForFullScreen(_shell.IsPreviewFullScreen); };

        // A confirmation takes keyboard focus so the keys below - and Enter, which is built in -
        // act on it. Without this they act on whatever was focused behind the dim layer.
        _shell.PropertyChanged += (_, e) =>
        {
            // Focus is queued at Input priority, not set at once, because the dialog's buttons
            // only become visible after the binding update that raised this event.
            if (e.PropertyName == nameof(MainViewModel.HasDialog) && _shell.HasDialog)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusDialog);
        };

        // These are window shortcuts, not buttons, so they are wired here rather than in XAML.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>A dangerous confirmation starts on Cancel; any other on its primary answer.</summary>
    private void FocusDialog()
    {
        // Cancel is focused only when the dialog both is dangerous and has a Cancel; a dangerous
        // dialog without one starts on its primary button.
        if (_shell.ActiveDialog is { IsDanger: true, HasCancel: true })
            DialogCancel.Focus();
        else
            DialogPrimary.Focus();
    }

    private void Localize()
    {
        // The base title and the "Window {0}" pattern are translated separately and joined with a
        // dash.
        Title = Loc.T("DRE Pro — Data Recovery Engine") + " — " + Loc.F("Window {0}", AppInstance.Number);
    }

    /// <summary>Hides the header chips where the title bar is too narrow to hold them.</summary>
    private void FitChips(double width)
    {
        // Demo mode puts more in the title bar, so the chips need more room there: 1240 px rather
        // than 1060.
        HeaderChips.Visibility = width < (_shell.IsDemoMode ? 1240 : 1060) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape on a confirmation is the safe answer: Cancel where it has one, otherwise its
        // only button.
        if (_shell.ActiveDialog is { } dialog)
        {
            if (e.Key == Key.Escape)
            {
                (dialog.HasCancel ? dialog.CancelCommand : dialog.PrimaryCommand).Execute(null);
                e.Handled = true;
            }
            // While a confirmation is open, every other shortcut is swallowed here, so none of
            // them acts on the page behind the dim layer.
            return;
        }

        // Settings is a flyout: Escape dismisses it.
        if (e.Key == Key.Escape && _shell.IsSettingsOpen)
        {
            _shell.IsSettingsOpen = false;
            e.Handled = true;
            return;
        }

        // So does the tour.
        if (e.Key == Key.Escape && _shell.Tour.IsOpen)
        {
            _shell.Tour.CloseCommand.Execute(null);
            e.Handled = true;
            return;
        }

        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Backspace belongs to whatever is being typed into, so it only means Back outside a
        // text field.
        bool text = e.OriginalSource is TextBoxBase or PasswordBox or ComboBox { IsEditable: true };

        // SystemKey for the Alt-chords: an Alt+key arrives as Key.System with the real key
        // under it, and reading e.Key there would miss every combination used below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // The shortcut checks run in order and the first match wins, so Alt+Left is read as Back
        // before any later branch.
        if (key == Key.F1)
        {
            DialogService.ShowDocumentAsync(Loc.T("Keyboard Shortcuts"), ShortcutsDocument());
            e.Handled = true;
        }
        else if (key == Key.BrowserBack || alt && key == Key.Left || key == Key.Back && !text)
        {
            // The keyboard's Back key and Alt+Left are Back everywhere, Backspace outside a field.
            _shell.GoBackCommand.Execute(null); e.Handled = true;
        }
        else if (key == Key.BrowserHome || alt && key == Key.Home)
        {
            _shell.GoHomeCommand.Execute(null); e.Handled = true;
        }
        else if (key == Key.F5 || key == Key.BrowserRefresh)
        {
            // Act takes the key even when the command cannot run, so F5 never falls through to a
            // focused control.
            Act(_shell.Recover.RefreshVolumesCommand, ref e);
        }
        else if (ctrl && key == Key.O)
        {
            Act(_shell.Recover.OpenScanFileCommand, ref e);
        }
        else if (ctrl && shift && key == Key.N)
        {
            // Opening another window is never destructive, and it changes nothing about whichever
            // one it was pressed in.
            Act(_shell.NewWindowCommand, ref e);
        }
        else if (ctrl && key == Key.OemComma)
        {
            // Ctrl+Comma toggles Settings, so the same chord both opens and closes it.
            _shell.IsSettingsOpen = !_shell.IsSettingsOpen;
            e.Handled = true;
        }
    }

    // Runs a shortcut's command where it can run, and takes the key either way.
    private static void Act(ICommand command, ref KeyEventArgs e)
    {
        if (command.CanExecute(null))
            command.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// The keyboard map, grouped as it is learned: what works everywhere, what is on offer while a
    /// scan is running, and what is possible on the results. Shown on `F1`.
    /// </summary>
    internal static readonly (string Group, (string Keys, string Does)[] Items)[] Shortcuts =
    {
        ("Everywhere", new[]
        {
            ("F1", "This List"),
            ("Backspace / Alt+Left / Mouse Back", "Back One Screen"),
            ("Alt+Home", "Home"),
            ("F5", "Refresh The Drives"),
            ("Ctrl+O", "Open A Saved Scan"),
            ("Ctrl+,", "Settings"),
            ("Escape", "Close A Dialog Or Panel"),
        }),
        ("While Scanning", new[]
        {
            ("Ctrl+P / Pause", "Pause Or Resume"),
            ("Escape", "Stop The Scan (Asks First)"),
        }),
        ("Results", new[]
        {
            ("Ctrl+A", "Tick Every File Shown"),
            ("Ctrl+D / Ctrl+Shift+A", "Untick Every File Shown"),
            ("Ctrl+I", "Invert The Ticks"),
            ("Space", "Tick Or Untick The Highlighted Files"),
            ("Arrows, Home, End, Page Up, Page Down", "Move Between Files"),
            ("Shift+Arrows", "Move And Tick"),
            ("Enter", "Large Preview"),
            ("Ctrl+R", "Recover The Ticked Files"),
            ("Ctrl+S", "Save The Scan"),
            ("Ctrl+G", "Switch Between Tiles And List"),
        }),
        ("Large Preview", new[]
        {
            ("Left / Right / Page Up / Page Down", "Previous Or Next File"),
            ("Ctrl+Plus / Ctrl+Minus / Ctrl+Wheel", "Zoom"),
            ("Escape", "Back To The Results"),
        }),
        ("App Windows", new[]
        {
            ("Ctrl+Shift+N", "A New DRE Pro Window, For Another Task Alongside This One"),
        }),
    };

    /// <summary>
    /// Groups are separated by a blank line, and each item is indented with the keys left as
    /// written; only group names and descriptions are translated.
    /// </summary>
    internal static string ShortcutsDocument() =>
        string.Join("\n\n", Shortcuts.Select(g => Loc.T(g.Group) + "\n"
            + string.Join("\n", g.Items.Select(i => $"  {i.Keys}  —  {Loc.T(i.Does)}"))));

    /// <summary>Closes without asking — used after the user confirmed a stop.</summary>
    internal void CloseWithoutAsking()
    {
        _closeConfirmed = true;
        Close();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        // An already confirmed close, from here or from CloseWithoutAsking, passes straight
        // through without a second question.
        if (_closeConfirmed)
        {
            base.OnClosing(e);
            return;
        }
        // Closing is cancelled first because the handler resumes only after the await, and by then
        // the close has already gone ahead. The second Close comes back through here with
        // _closeConfirmed set.
        e.Cancel = true;
        if (await _shell.ConfirmExitAsync())
        {
            // Set before Close so the re-entered OnClosing takes the early branch instead of
            // asking again.
            _closeConfirmed = true;
            Close();
        }
    }

    private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the title bar toggles the fitted size instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximise();
            return;
        }
        try { DragMove(); }
        catch (InvalidOperationException)
        {
            // DragMove needs the left button still down, and it can come back already released
            // where something above it was holding the mouse. Nothing to drag if it is up already.
        }
    }

    private void SettingsBackdrop_Click(object sender, MouseButtonEventArgs e) => _shell.IsSettingsOpen = false;
    private void MoreMenu_Click(object sender, RoutedEventArgs e) => MoreToggle.IsChecked = false;
    private void LanguageItem_Click(object sender, RoutedEventArgs e) => LanguageToggle.IsChecked = false;

    // A mouse with a side button is how Windows navigates: Chrome, Explorer and every Office app
    // go back on mouse button 4.
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);
        // Mouse Back is ignored while a confirmation is open, the same rule as the keyboard path.
        if (e.ChangedButton == MouseButton.XButton1 && _shell.ActiveDialog is null)
        {
            _shell.GoBackCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void Minimise_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximise_Click(object sender, RoutedEventArgs e) => ToggleMaximise();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Puts the window over its whole monitor while the preview is full screen, and back where it
    /// was afterwards.
    /// </summary>
    private void PlaceForFullScreen(bool full)
    {
        // Guarded on the saved bounds so a second full-screen request does not overwrite the
        // windowed bounds with the monitor's.
        if (full && _beforeFullScreen is null)
        {
            // Bounds and Topmost are saved together, and both are restored and the saved bounds
            // cleared on the way back, so a later full screen starts from a fresh snapshot.
            _beforeFullScreen = new Rect(Left, Top, Width, Height);
            _wasTopmost = Topmost;
            WindowPlacement.FillMonitor(this);
            Topmost = true;             // above the other maximised windows already on this monitor
        }
        else if (!full && _beforeFullScreen is { } before)
        {
            Topmost = _wasTopmost;
            // The window goes back to explicit bounds here, and _isFilled is left as it was.
            Left = before.X; Top = before.Y; Width = before.Width; Height = before.Height;
            _beforeFullScreen = null;
        }
    }

    // Windows cannot drag or resize a borderless window natively, so these are done by hand.
    private void ToggleMaximise()
    {
        if (_isFilled) WindowPlacement.CentreAt(this, DefaultWidth, DefaultHeight);
        else WindowPlacement.FillWorkArea(this);
        // The flag is flipped after the placement call, so it always names the state the window is
        // now in.
        _isFilled = !_isFilled;
    }

    // Windows messages and WM_DEVICECHANGE event codes.
    private const int WmDeviceChange = 0x0219;
    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;
    private const int DbtDevNodesChanged = 0x0007;   // a blank volume is not announced otherwise
    private IntPtr DeviceChangeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only arrival, removal and node-change events are forwarded; other WM_DEVICECHANGE codes
        // such as query-remove are ignored.
        if (msg == WmDeviceChange && wParam.ToInt32() is DbtDeviceArrival or DbtDeviceRemoveComplete or DbtDevNodesChanged)
            _shell.OnDeviceChangeNotified();

        // handled is left false and zero returned, so the message still reaches WPF and default
        // processing.
        return IntPtr.Zero;
    }
}

/// <summary>Visible only on the pages whose names it carries, separated by '|'.</summary>
public sealed class PageMatchConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var current = value as string ?? string.Empty;
        // Empty segments are dropped, so "Recover||Home" and a trailing '|' match the same pages.
        // A null parameter matches nothing and the result is Collapsed.
        var wanted = (parameter as string ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Ordinal comparison makes page names case-sensitive.
        return wanted.Any(p => string.Equals(p, current, StringComparison.Ordinal))
            ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// One sidebar entry: a Material icon in a round tile, its label, and a pill the moment it is
/// selected.
/// </summary>
public sealed class NavButton : Button
{
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
        nameof(Page), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty));

    private TextBlock? _text;
    private FrameworkElement? _badge;
    private bool _wired;

    public string Page { get => (string)GetValue(PageProperty); set => SetValue(PageProperty, value); }
    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    private ProductFeature? Feature => Editions.ForPage(Page);

    /// <summary>
    /// Other pages this entry is highlighted for, separated by '|'.
    /// </summary>
    public string AlsoActiveFor { get; set; } = "";

    public NavButton()
    {
        SetResourceReference(StyleProperty, "Ds.NavItem");
        Loaded += (_, _) => Wire();
    }

    private void Wire()
    {
        // Wiring happens once per button, and only after Loaded has provided a MainViewModel
        // DataContext; Loaded can fire again on re-parenting, and _wired stops duplicate handlers.
        if (_wired || DataContext is not MainViewModel vm) return;
        _wired = true;
        // The Recover entry uses a different command from every other page, and each entry passes
        // its page name as the parameter.
        Command = Page == "Recover" ? vm.ShowDrivesCommand : vm.NavigateCommand;
        CommandParameter = Page;
        BuildContent();
        Apply(vm);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.CurrentPage) or nameof(MainViewModel.IsSidebarCompact))
                Apply(vm);
        };
        DemoMode.Changed += () => Apply(vm);
        AutomationProperties.SetName(this, Label);
    }

    /// <remarks>
    /// Grid, not DockPanel: a DockPanel gives its first child the full width and leaves children
    /// packed together in adjacent cells, so the icon does not sit beside the label.
    /// </remarks>
    private void BuildContent()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconColour = new Binding(nameof(Foreground)) { Source = this };
        // An unknown Glyph name leaves out the icon tile, and the label still sits in column 1.
        if (Enum.TryParse(Glyph, out PackIconMaterialKind kind))
        {
            var icon = new PackIconMaterial
            {
                Kind = kind, Width = 17, Height = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetBinding(ForegroundProperty, iconColour);
            var tile = new Border { Child = icon, VerticalAlignment = VerticalAlignment.Center };
            tile.SetResourceReference(StyleProperty, "Ds.NavIconTile");
            grid.Children.Add(tile);
        }

        _text = new TextBlock
        {
            FontSize = 13.5, Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Binding to the localized entry's Value keeps the label in step with language changes
        // without rebuilding the content.
        _text.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = Loc.Instance.Get(Label) });
        _text.SetBinding(TextBlock.ForegroundProperty, iconColour);
        _text.SetBinding(TextBlock.FontWeightProperty,
            new Binding(nameof(FontWeight)) { Source = this });
        Grid.SetColumn(_text, 1);
        grid.Children.Add(_text);

        // A crown for a page tied to a paid edition, shown only while it is locked.
        if (Feature is { } feature)
        {
            var mark = new PackIconMaterial { Kind = PackIconMaterialKind.CrownOutline, Width = 11, Height = 11 };
            // Deliberately not Ds.NavChip: that style drinks the sidebar tint as its ground and
            // accent as its border, which put a second, more assertive ring round a highlighted
            // entry than the pill carries. Sitting on the tinted capsule is what makes it quiet.
            mark.SetResourceReference(Control.ForegroundProperty, "SidebarTextBrush");
            var chip = new Border { Child = mark, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Opacity = .75 };
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);
            _badge = chip;
        }

        Content = grid;
    }

    private void Apply(MainViewModel vm)
    {
        var on = string.Equals(vm.CurrentPage, Page, StringComparison.Ordinal)
            || AlsoActiveFor.Split('|', StringSplitOptions.RemoveEmptyEntries).Contains(vm.CurrentPage);
        // The Tag string "Active" is what the style reacts to; null clears it.
        Tag = on ? "Active" : null;

        if (_text is not null) _text.Visibility = vm.IsSidebarCompact ? Visibility.Collapsed : Visibility.Visible;

        // A page counts as locked only when it has a feature and demo mode does not allow it, so
        // the Feature! below is non-null whenever locked is true.
        var locked = Feature is { } f && !DemoMode.Allows(f);
        if (_badge is not null)
            _badge.Visibility = locked && !vm.IsSidebarCompact ? Visibility.Visible : Visibility.Collapsed;

        // Centred in the compact rail, where the icon tile already marks the colour strip and a
        // left-aligned grid box left everything hugging the strip.
        HorizontalContentAlignment = vm.IsSidebarCompact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        // A locked page says what it is, rather than sounding no different from one that works.
        ToolTip = locked ? Loc.T(DemoMode.Gate.Locked(Feature!.Value).Title)
            : vm.IsSidebarCompact ? Loc.T(Label) : null;
    }
}
