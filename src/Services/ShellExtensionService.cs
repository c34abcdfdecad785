using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace WinWaste.Services;

public sealed class ShellExtensionInfo
{
    public string Name { get; init; } = string.Empty;
    /// <summary>Full path of the handler's key, as shown to the user.</summary>
    public string RegistryPath { get; init; } = string.Empty;
    /// <summary>The ContextMenuHandlers key below HKEY_CLASSES_ROOT that holds the handler.</summary>
    public string ParentKeyPath { get; init; } = string.Empty;
    public string HandlerKeyName { get; init; } = string.Empty;
    public string Clsid { get; init; } = string.Empty;
    public string DllPath { get; init; } = string.Empty;
    public bool IsWindowsComponent { get; init; }
}

public static class ShellExtensionService
{
    // Kontextmenüs für Dateien, Ordner, Verzeichnisse (auch deren Hintergrund) und Laufwerke.
    private static readonly string[] HandlerLocations =
    {
        @"*\shellex\ContextMenuHandlers",
        @"AllFilesystemObjects\shellex\ContextMenuHandlers",
        @"Folder\shellex\ContextMenuHandlers",
        @"Directory\shellex\ContextMenuHandlers",
        @"Directory\Background\shellex\ContextMenuHandlers",
        @"Drive\shellex\ContextMenuHandlers",
    };

    // Bekannte problematische Hersteller, matched against the name and the handler's DLL path.
    private static readonly string[] ProblemVendors =
    {
        "Adobe", "Acrobat", "Dropbox", "OneDrive", "Google Drive", "Drive File Stream", "DriveFS",
    };

    /// <summary>
    /// The context-menu handlers of all HandlerLocations, sorted by name. Without showAll, handlers
    /// whose DLL lies in the Windows folder are left out.
    /// </summary>
    public static List<ShellExtensionInfo> GetAllExtensions(bool showAll)
    {
        var result = new List<ShellExtensionInfo>();
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        foreach (var location in HandlerLocations)
        {
            try
            {
                using var handlers = Registry.ClassesRoot.OpenSubKey(location);
                if (handlers == null) continue;

                foreach (var handlerName in handlers.GetSubKeyNames())
                {
                    using var handler = handlers.OpenSubKey(handlerName);
                    // The CLSID is the key's default value, or the key name itself.
                    var clsid = handler?.GetValue(null)?.ToString();
                    if (string.IsNullOrWhiteSpace(clsid) || !clsid.StartsWith('{')) clsid = handlerName;

                    var (friendlyName, dllPath) = ReadClsid(clsid);
                    bool isWindows = !string.IsNullOrEmpty(windowsDir) && dllPath.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase);
                    if (!showAll && isWindows) continue;

                    result.Add(new ShellExtensionInfo
                    {
                        Name = handlerName.StartsWith('{') && !string.IsNullOrEmpty(friendlyName) ? friendlyName : handlerName,
                        RegistryPath = $@"HKEY_CLASSES_ROOT\{location}\{handlerName}",
                        ParentKeyPath = location,
                        HandlerKeyName = handlerName,
                        Clsid = clsid,
                        DllPath = dllPath,
                        IsWindowsComponent = isWindows
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ShellEx] {location} nicht lesbar: {ex.Message}");
            }
        }

        return result.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Deletes the handler's key with its subkeys. False when the key is gone or cannot be deleted
    /// (a machine-wide handler without admin rights).
    /// </summary>
    public static bool RemoveExtension(ShellExtensionInfo extension)
    {
        try
        {
            using var parent = Registry.ClassesRoot.OpenSubKey(extension.ParentKeyPath, writable: true);
            if (parent == null) return false;
            parent.DeleteSubKeyTree(extension.HandlerKeyName, throwOnMissingSubKey: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes the third-party handlers of the ProblemVendors and returns those removed.</summary>
    public static List<ShellExtensionInfo> AutoClean()
    {
        var removed = new List<ShellExtensionInfo>();
        foreach (var extension in GetAllExtensions(showAll: false))
        {
            bool known = ProblemVendors.Any(v =>
                extension.Name.Contains(v, StringComparison.OrdinalIgnoreCase) ||
                extension.DllPath.Contains(v, StringComparison.OrdinalIgnoreCase));
            if (known && RemoveExtension(extension))
                removed.Add(extension);
        }
        return removed;
    }

    // Friendly name and expanded InprocServer32 path of a CLSID; empty where not registered.
    private static (string FriendlyName, string DllPath) ReadClsid(string clsid)
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}");
            if (key == null) return (string.Empty, string.Empty);
            using var server = key.OpenSubKey("InprocServer32");
            var dll = server?.GetValue(null)?.ToString() ?? string.Empty;
            return (key.GetValue(null)?.ToString() ?? string.Empty, Environment.ExpandEnvironmentVariables(dll.Trim('"')));
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }
}
