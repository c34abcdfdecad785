/*
 * An internal class with only an empty constructor; it holds no state and does nothing when
 * created.
 */
using System.Management;

namespace WinWaste.Services;

internal class WindowsServicesService
{
    public WindowsServicesService()
    {
    }
}
