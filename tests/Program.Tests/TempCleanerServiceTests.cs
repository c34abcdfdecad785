using WinWaste.Services;
using Xunit;

namespace WinWaste.Tests;

public class TempCleanerServiceTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "winwaste-temp-" + Guid.NewGuid().ToString("N"));
    private readonly string? _oldTmpDir = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TempCleanerServiceTests()
    {
        Directory.CreateDirectory(_temp);
        // Path.GetTempPath follows TMPDIR here, and LocalApplicationData XDG_DATA_HOME (its "Temp"
        // is then missing). Both must point at the test's folder before TempCleanerService reads
        // its SafePaths, so that nothing else is scanned or deleted.
        Environment.SetEnvironmentVariable("TMPDIR", _temp);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp);
        Assert.Contains(TempCleanerService.SafePaths, p => p.TrimEnd('/') == _temp);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _oldTmpDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public void ScanListsTopLevelEntriesLargestFirstAndDeleteSelectedKeepsUnticked()
    {
        File.WriteAllBytes(Path.Combine(_temp, "small.log"), new byte[300]);
        File.WriteAllBytes(Path.Combine(_temp, "zero.tmp"), Array.Empty<byte>());
        Directory.CreateDirectory(Path.Combine(_temp, "cache", "deep"));
        File.WriteAllBytes(Path.Combine(_temp, "cache", "deep", "blob.bin"), new byte[2048]);
        Directory.CreateDirectory(Path.Combine(_temp, "empty"));

        var items = TempCleanerService.Scan();

        // The empty folder is not listed, the zero-byte file is, nothing below "cache" on its own.
        Assert.Equal(new[] { "cache", "small.log", "zero.tmp" }, items.Select(i => i.Name));
        Assert.Equal(new[] { 2048L, 300L, 0L }, items.Select(i => i.SizeBytes));
        Assert.Equal(new[] { true, false, false }, items.Select(i => i.IsDirectory));
        Assert.All(items, i => Assert.True(i.Selected));
        Assert.Equal($"small.log ({items[1].SizeText})", items[1].ToString());

        items[1].Selected = false;
        TempCleanerService.DeleteSelected(items);

        Assert.False(Directory.Exists(Path.Combine(_temp, "cache")));
        Assert.False(File.Exists(Path.Combine(_temp, "zero.tmp")));
        Assert.True(File.Exists(Path.Combine(_temp, "small.log")));
        Assert.True(Directory.Exists(Path.Combine(_temp, "empty")));
    }
}
