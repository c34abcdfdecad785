/*
 * Hides and shows a window by its handle through user32 ShowWindow, with SW_HIDE for
 * MinimizeToTray and SW_SHOW for RestoreFromTray; any exception from the call is swallowed and its
 * return value is ignored.
 */
using System;
using System.Runtime.InteropServices;

namespace WinWaste.Services;

public static class TrayService
{
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    public static void MinimizeToTray(IntPtr hwnd)
    {
        try { ShowWindow(hwnd, SW_HIDE); } catch { }
    }

    public static void RestoreFromTray(IntPtr hwnd)
    {
        try { ShowWindow(hwnd, SW_SHOW); } catch { }
    }
}
