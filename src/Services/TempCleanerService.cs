/*
 * Lists the top-level files and subfolders of a fixed set of temp folders as TempItem entries, and
 * deletes the ones marked Selected. Scan walks each folder in SafePaths and sizes each subfolder
 * recursively. It drops duplicate paths without regard to case and returns the entries largest
 * first, each one starting as selected. DeleteSelected then removes the chosen files and whole
 * folder trees, going past any that fail. The async methods run the same work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WinWaste.Services;

/// <summary>
/// One file or top-level folder found by Scan; Selected is its only settable property and decides
/// whether DeleteSelected removes it.
/// </summary>
public sealed class TempItem
{
    public string FullPath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Directory { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public string SizeText { get; init; } = string.Empty;
    public bool IsDirectory { get; init; }
    public bool Selected { get; set; }

    public override string ToString() => $"{Name} ({SizeText})";
}

public static class TempCleanerService
{
    // Nur echte Temp-Ordner - NIEMALS Windows, Program Files, System32
    public static readonly string[] SafePaths = new[]
    {
        Path.GetTempPath(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
        @"C:\Windows\Temp",
    };

    public static async Task<List<TempItem>> ScanAsync()
    {
        return await Task.Run(() => Scan());
    }

    public static List<TempItem> Scan()
    {
        var items = new List<TempItem>();
        // Two entries in SafePaths may point at the same folder, so paths already taken are
        // remembered here, without regard to case, to keep an entry from appearing twice.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var basePath in SafePaths)
        {
            // A blank or missing folder is skipped. An error while listing a folder ends only that
            // folder, and an error on one entry skips only that entry.
            if (string.IsNullOrWhiteSpace(basePath) || !Directory.Exists(basePath))
                continue;

            try
            {
                // Nur oberste Ebene Dateien
                foreach (var file in Directory.EnumerateFiles(basePath, "*", SearchOption.TopDirectoryOnly))
                {
                    if (seenPaths.Contains(file)) continue;
                    try
                    {
                        var fi = new FileInfo(file);
                        if (!fi.Exists) continue;
                        var size = fi.Length;
                        items.Add(new TempItem
                        {
                            FullPath = fi.FullName,
                            Name = fi.Name,
                            Directory = fi.DirectoryName ?? basePath,
                            SizeBytes = size,
                            SizeText = FormatSize(size),
                            IsDirectory = false,
                            Selected = true
                        });
                        seenPaths.Add(file);
                    }
                    catch { }
                }

                // Nur oberste Ebene Unterordner
                foreach (var dir in Directory.EnumerateDirectories(basePath, "*", SearchOption.TopDirectoryOnly))
                {
                    if (seenPaths.Contains(dir)) continue;
                    try
                    {
                        var size = GetDirectorySize(dir);
                        // Folders whose files total zero bytes are left out, including empty
                        // folders and folders that could not be read.
                        if (size <= 0) continue;

                        items.Add(new TempItem
                        {
                            FullPath = dir,
                            Name = Path.GetFileName(dir.TrimEnd('\\', '/')),
                            Directory = basePath,
                            SizeBytes = size,
                            SizeText = FormatSize(size),
                            IsDirectory = true,
                            Selected = true
                        });
                        seenPaths.Add(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Largest first; OrderByDescending is stable, so entries of equal size keep the order in
        // which they were scanned.
        return items.OrderByDescending(x => x.SizeBytes).ToList();
    }

    public static async Task DeleteSelectedAsync(IEnumerable<TempItem> items)
    {
        await Task.Run(() => DeleteSelected(items));
    }

    public static void DeleteSelected(IEnumerable<TempItem> items)
    {
        // Only entries with Selected set are touched. Each one is checked for existence first, and
        // any failure, such as a file in use, skips that entry and the loop goes on.
        foreach (var item in items.Where(x => x.Selected))
        {
            try
            {
                if (item.IsDirectory)
                {
                    if (Directory.Exists(item.FullPath))
                        Directory.Delete(item.FullPath, recursive: true);
                }
                else
                {
                    if (File.Exists(item.FullPath))
                        File.Delete(item.FullPath);
                }
            }
            catch
            {
                // Datei kann gerade verwendet werden - ignorieren
            }
        }
    }

    /// <summary>
    /// Adds up the lengths of all files below path, recursively. A file that can't be read counts
    /// as zero, and an error during enumeration returns the total gathered so far.
    /// </summary>
    private static long GetDirectorySize(string path)
    {
        long size = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { size += new FileInfo(file).Length; } catch { }
            }
        }
        catch { }
        return size;
    }

    /// <summary>
    /// Uses the largest unit that still leaves the value at 1 or more and shows one decimal in the
    /// current culture. For example, 1536 bytes gives 1536 / 1024.0 = 1.5 KB, while 1000 bytes
    /// stays "1000 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
    }
}
