using System;
using System.Runtime.InteropServices;

namespace WinWaste.Services;

public static class ClipboardService
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    /// <summary>
    /// True only when the clipboard could be opened and was emptied. An open clipboard is always
    /// closed again.
    /// </summary>
    public static bool ClearClipboard()
    {
        try
        {
            if (!OpenClipboard(IntPtr.Zero)) return false;
            try
            {
                return EmptyClipboard();
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch
        {
            return false;
        }
    }
}
