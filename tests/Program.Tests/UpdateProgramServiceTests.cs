/*
 * Checks how UpdateProgramService reads winget's upgrade table and installs selected updates,
 * using the commands set up by TestStubs.PutOnPath and a package list written for each test. Each
 * line of the list holds Id, name, installed version and available version, separated by tabs. The
 * constructor points WINGET_STUB_PACKAGES at the list, and Dispose clears both settings and
 * deletes the file.
 */
using WinWaste.Services;
using Xunit;

namespace WinWaste.Tests;

/// <summary>Through the stand-ins stubs/cmd.exe and stubs/winget, with a package list of the test's own.</summary>
public class UpdateProgramServiceTests : IDisposable
{
    private readonly string _packages = Path.Combine(Path.GetTempPath(), "winwaste-winget-" + Guid.NewGuid().ToString("N") + ".tsv");

    public UpdateProgramServiceTests()
    {
        TestStubs.PutOnPath();
        // VLC's two versions are equal, so it is expected to be left out, and the other three
        // lines give the updates in file order.
        File.WriteAllLines(_packages, new[]
        {
            "Git.Git\tGit\t2.40.0\t2.45.1",
            "Mozilla.Firefox\tMozilla Firefox (x64 de)\t120.0\t121.0.1",
            "VideoLAN.VLC\tVLC media player\t3.0.20\t3.0.20",
            "Notepad++.Notepad++\tNotepad++\t8.5\t8.6.2",
        });
        Environment.SetEnvironmentVariable("WINGET_STUB_PACKAGES", _packages);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WINGET_STUB_PACKAGES", null);
        Environment.SetEnvironmentVariable("WINGET_STUB_LANGUAGE", null);
        File.Delete(_packages);
    }

    [Theory]
    [InlineData("de")]
    [InlineData("en")]
    public async Task GetAvailableUpdatesParsesWingetTable(string language)
    {
        // Run once for each language setting, and both runs must give the same three entries.
        Environment.SetEnvironmentVariable("WINGET_STUB_LANGUAGE", language);

        var updates = await UpdateProgramService.GetAvailableUpdatesAsync();

        Assert.Equal(new[] { "Git", "Mozilla Firefox (x64 de)", "Notepad++" }, updates.Select(u => u.Name));
        Assert.Equal(new[] { "Git.Git", "Mozilla.Firefox", "Notepad++.Notepad++" }, updates.Select(u => u.Id));
        Assert.Equal(new[] { "2.40.0", "120.0", "8.5" }, updates.Select(u => u.Version));
        Assert.Equal(new[] { "2.45.1", "121.0.1", "8.6.2" }, updates.Select(u => u.AvailableVersion));
        Assert.All(updates, u => Assert.Equal("winget", u.Source));
        Assert.Equal("Git (2.40.0 → 2.45.1)", updates[0].ToString());
    }

    [Fact]
    public async Task InstallUpdatesRunsSelectedEntriesOnly()
    {
        var updates = await UpdateProgramService.GetAvailableUpdatesAsync();
        // Deselecting Notepad++ and adding an Id missing from the package list check that only
        // selected entries run and that a failure comes back as a result line, not an exception.
        updates.Single(u => u.Id == "Notepad++.Notepad++").IsSelected = false;
        updates.Add(new UpdateInfo { Id = "Unknown.Package", Name = "Unbekannt", Source = "winget", IsSelected = true });
        var progress = new List<string>();

        var results = await UpdateProgramService.InstallUpdatesAsync(updates, progress.Add);

        Assert.Equal(3, results.Count);
        Assert.Equal("✓ Git aktualisiert", results[0]);
        Assert.Equal("✓ Mozilla Firefox (x64 de) aktualisiert", results[1]);
        Assert.StartsWith("✗ Unbekannt: ", results[2]);
        Assert.Contains("No installed package found", results[2]);
        Assert.DoesNotContain(progress, p => p.Contains("Notepad++"));

        // Installing removes Git and Firefox from the package list, so only the deselected entry
        // is still offered.
        var left = await UpdateProgramService.GetAvailableUpdatesAsync();
        Assert.Equal(new[] { "Notepad++.Notepad++" }, left.Select(u => u.Id));
    }
}
