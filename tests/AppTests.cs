// Tests of the app's jobs below the window: Runtime as App joins it, the method tests through pwsh
// and the stand-in engine's test script. Each test gets its own data folder.
using Obhod.App;
using Obhod.Core;
using Xunit;

public class AppTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, and on Linux .NET takes LocalApplicationData from
    /// XDG_DATA_HOME, so every test's Runtime.Data is a fresh, empty folder.
    /// </summary>
    public AppTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "obhod-" + Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task RuntimeSeedsTheEngineAndKeepsSettingsAcrossRestarts()
    {
        var runtime = new Runtime();
        Assert.True(File.Exists(Path.Combine(runtime.EngineRoot, "lists", "list-general-user.txt")));
        await runtime.Engine.SelectAsync("general (ALT).bat");
        await runtime.SetGameModeAsync(GameMode.Udp);
        runtime.Save();
        // A second Runtime over the same data folder reads settings.json back, and its constructor
        // selects the saved method name while the engine is off.
        var restarted = new Runtime();
        Assert.Equal("general (ALT).bat", restarted.Engine.Selected);
        Assert.Equal(GameMode.Udp, restarted.Settings.Game);
    }

    [Fact]
    public async Task GameModeRestartsTheRunningMethodWithTheNewFilter()
    {
        var runtime = new Runtime();
        await runtime.Engine.EnableAsync();
        await runtime.SetGameModeAsync(GameMode.All);
        Assert.True(runtime.Engine.IsOn);
        await runtime.Engine.DisableAsync();
        var log = File.ReadAllLines(Path.Combine(runtime.EngineRoot, "bin", "winws.log"));
        Assert.Equal(2, log.Length);
        // The trailing space pins the whole filter value. The mode in use before All expands
        // %GameFilterTCP% to 12, and All expands it to 1024-65535.
        Assert.Contains("--wf-tcp=80,443,12 ", log[0]);
        Assert.Contains("--wf-tcp=80,443,1024-65535 ", log[1]);
    }

    [Fact]
    public async Task MethodTestsReportEachMethodAndFailWhenOneDoesNotStart()
    {
        var runtime = new Runtime();
        var methods = StrategyCatalog.Load(runtime.EngineRoot);
        var lines = new List<string>();
        await MethodTests.RunAsync(runtime, false, methods, CancellationToken.None, lines.Add);
        Assert.Contains("[OK] Метод 01: Discord, engine running", lines);
        Assert.Contains("[OK] Метод 02: YouTube, engine running", lines);
        Assert.Single(Directory.GetFiles(Path.Combine(Runtime.Data, "Reports")));

        File.WriteAllText(Path.Combine(runtime.EngineRoot, "general (3).bat"), "start \"e\" \"%BIN%winws.exe\" --hostlist=\"%LISTS%missing.txt\"\r\n");
        lines.Clear();
        await Assert.ThrowsAsync<IOException>(() => MethodTests.RunAsync(runtime, true, StrategyCatalog.Load(runtime.EngineRoot), CancellationToken.None, lines.Add));
        Assert.Contains(lines, l => l.StartsWith("[ERROR] Метод 02"));
        // Even when a method fails, the run leaves no MethodTests folder behind and still saves a
        // report.
        Assert.False(Directory.Exists(Path.Combine(Runtime.Data, "MethodTests")));
        Assert.Contains(lines, l => l.StartsWith("Отчёт сохранён"));
    }
}
