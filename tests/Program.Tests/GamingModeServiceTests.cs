/*
 * Checks that gaming mode lowers a listed background program to below-normal priority and that
 * disabling it restores the earlier priority. Each test starts a copy of sleep named OneDrive in a
 * fresh temp folder. Dispose disables gaming mode if it is still active, kills the process and
 * deletes the folder.
 */
using System.Diagnostics;
using WinWaste.Services;
using Xunit;

namespace WinWaste.Tests;

public class GamingModeServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "winwaste-gaming-" + Guid.NewGuid().ToString("N"));
    private readonly Process _process;

    public GamingModeServiceTests()
    {
        // A copy of sleep under the name of a listed background program.
        Directory.CreateDirectory(_folder);
        // The process name comes from the file name, so the copy shows up as "OneDrive"; the
        // argument "60" keeps it alive longer than the test.
        var program = Path.Combine(_folder, "OneDrive");
        File.Copy("/bin/sleep", program);
        _process = Process.Start(program, "60");
    }

    public void Dispose()
    {
        if (GamingModeService.IsActive) GamingModeService.Disable();
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void EnableLowersAListedProcessAndDisableGivesItsPriorityBack()
    {
        Assert.Contains(Process.GetProcessesByName("OneDrive"), p => p.Id == _process.Id);
        Assert.True(GamingModeService.GetAffectedProcessCount() >= 1);
        var before = PriorityOf(_process.Id);

        GamingModeService.Enable();
        Assert.True(GamingModeService.IsActive);
        Assert.Equal(ProcessPriorityClass.BelowNormal, PriorityOf(_process.Id));

        GamingModeService.Disable();
        Assert.False(GamingModeService.IsActive);
        Assert.Equal(before, PriorityOf(_process.Id));
    }

    private static ProcessPriorityClass PriorityOf(int id)
    {
        using var process = Process.GetProcessById(id);
        return process.PriorityClass;
    }
}
