/*
 * Hosts the app's pages in a navigation frame and hides the window to a tray icon when it is
 * minimized. Selecting a navigation item looks its tag up in Pages and navigates the content
 * frame, and the constructor selects the first item so a page shows at start. Minimizing sets
 * _inTray and hides the window through TrayService. A left click or double click on the tray icon
 * restores the window through the dispatcher and clears the flag. The tray icon is disposed when
 * the window closes.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Pages;
using WinWaste.Services;

namespace WinWaste;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resource id of the stock application icon; passed as the icon name with a zero instance
    /// handle, LoadIcon returns the system's predefined icon.
    /// </summary>
    private const int IDI_APPLICATION = 32512;

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    // Tag der Navigationseinträge → Seite.
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["Dashboard"] = typeof(DashboardPage),
        ["DrivesTrim"] = typeof(DrivesTrimPage),
        ["Ram"] = typeof(RamPage),
        ["TempJunk"] = typeof(TempJunkPage),
        ["Autostart"] = typeof(AutostartPage),
        ["Clipboard"] = typeof(ClipboardPage),
        ["GamingMode"] = typeof(GamingModePage),
        ["ShellExtension"] = typeof(ShellExtensionPage),
        ["Speedtest"] = typeof(SpeedtestPage),
        ["UpdateProgram"] = typeof(UpdateProgramPage),
        ["WinKey"] = typeof(WinKeyPage),
    };

    private readonly IntPtr _hwnd;
    private readonly TrayIcon _trayIcon;
    /// <summary>
    /// True from the moment minimizing hides the window until a tray click has restored it; it
    /// keeps both handlers from acting twice.
    /// </summary>
    private bool _inTray;

    public MainWindow()
    {
        InitializeComponent();
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);

        _trayIcon = new TrayIcon
        {
            ToolTip = "WinWaste",
            Icon = LoadIcon(IntPtr.Zero, IDI_APPLICATION),
        };
        _trayIcon.MessageWindow.MouseEventReceived += TrayIcon_MouseEventReceived;
        _trayIcon.Create();

        AppWindow.Changed += AppWindow_Changed;
        Closed += (_, _) => _trayIcon.Dispose();

        NavView.SelectedItem = NavView.MenuItems[0];
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // An item without a string tag, or with a tag missing from Pages, leaves the current page
        // as it is.
        if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag && Pages.TryGetValue(tag, out var page))
            ContentFrame.Navigate(page);
    }

    // Minimieren versteckt das Fenster im Infobereich.
    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!_inTray && sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized })
        {
            _inTray = true;
            TrayService.MinimizeToTray(_hwnd);
        }
    }

    private void TrayIcon_MouseEventReceived(object? sender, MessageWindow.MouseEventReceivedEventArgs e)
    {
        if (e.MouseEvent is not (MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick)) return;

        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_inTray) return;
            TrayService.RestoreFromTray(_hwnd);
            // SW_SHOW shows the window in its last (minimized) state; Restore brings back its
            // normal size. _inTray is cleared only then, so the minimized state seen on the way
            // does not hide it again.
            (AppWindow.Presenter as OverlappedPresenter)?.Restore();
            _inTray = false;
            Activate();
        });
    }
}
