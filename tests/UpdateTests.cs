// Tests of the update jobs through UpdateManager over stubs/update-server.py, which serves engine
// 1.10.3 (the stand-in package with an "MZ" engine file and without "general (ALT).bat") and app
// 9.0.0. The server writes its certificate to SSL_CERT_FILE, which ObhodTests.runsettings sets.
using System.Diagnostics;
using Obhod.App;
using Obhod.Core;
using Xunit;

/// <summary>
/// As an xUnit class fixture, one server serves every test in UpdateTests and is killed in Dispose.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    readonly Process server;

    public UpdateServer()
    {
        var package = CoreTests.CopyPackage();
        // The served package differs from the shipped one: its engine file gets the "MZ" header
        // and general (ALT).bat is removed.
        File.WriteAllText(Path.Combine(package, "bin", "winws.exe"), "MZ");
        File.Delete(Path.Combine(package, "general (ALT).bat"));
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { ScriptPath(), "--package", package, "--version", "1.10.3", "--app-version", "9.0.0", "--cert", Environment.GetEnvironmentVariable("SSL_CERT_FILE")! })
            start.ArgumentList.Add(argument);
        server = Process.Start(start)!;
        // The script's first output line starts with its address. Set as HTTPS_PROXY, that address
        // routes the app's HTTPS requests to the stub.
        Environment.SetEnvironmentVariable("HTTPS_PROXY", server.StandardOutput.ReadLine()!.Split(' ')[0]);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the script is found
    /// beside the sources and not beside the build output.
    /// </summary>
    static string ScriptPath([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Path.Combine(Path.GetDirectoryName(file)!, "..", "stubs", "update-server.py");

    public void Dispose() => Process.GetProcessById(server.Id).Kill();
}

public class UpdateTests : IClassFixture<UpdateServer>
{
    /// <summary>
    /// The unused fixture parameter makes xUnit start the server first, and each test still gets
    /// its own data folder.
    /// </summary>
    public UpdateTests(UpdateServer _) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "obhod-" + Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task UpdatesWaitForTheEngineToBeOffAndAChangedInstallerIsRefused()
    {
        var runtime = new Runtime();
        var updates = new UpdateManager(runtime);
        bool restarting = false;
        updates.Restarting += () => restarting = true;
        string previous = runtime.EngineRoot;
        File.WriteAllText(Path.Combine(previous, "lists", "list-general-user.txt"), "mine.example\n");
        await runtime.Engine.SelectAsync("general (ALT).bat");
        await runtime.Engine.EnableAsync();
        // With the engine on, the check downloads but does not switch, so the version stays at the
        // shipped 1.10.2.
        await updates.CheckAsync(true);
        Assert.Equal("Обновление готово. Применится после выключения обхода.", updates.Status);
        Assert.Equal("1.10.2", runtime.Settings.EngineVersion);
        string setup = Path.Combine(Runtime.Data, "Downloads", "setup.exe");
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "update-files", "setup.exe")), File.ReadAllBytes(setup));

        // Appending to the downloaded installer changes its SHA-256, so ApplyPendingAsync refuses
        // it and Restarting never fires.
        File.AppendAllText(setup, "changed");
        await runtime.Engine.DisableAsync();
        await Assert.ThrowsAsync<IOException>(updates.ApplyPendingAsync);
        Assert.False(restarting);
        // The engine update is applied even though the installer is refused. The root moves to
        // 1.10.3, the user list is carried over, the selection falls back to general.bat because
        // the new package lacks the ALT method, and the old folder is deleted.
        Assert.Equal(Path.Combine(Runtime.Data, "Engine", "1.10.3"), runtime.EngineRoot);
        Assert.Equal("mine.example\n", File.ReadAllText(Path.Combine(runtime.EngineRoot, "lists", "list-general-user.txt")));
        Assert.Equal("general.bat", runtime.Engine.Selected);
        Assert.Equal("203.0.113.113/32\n", File.ReadAllText(Path.Combine(runtime.EngineRoot, "lists", "ipset-all.txt")));
        Assert.False(Directory.Exists(previous));
        // A fresh Runtime reads the new version from the saved settings.
        Assert.Equal("1.10.3", new Runtime().Settings.EngineVersion);
    }

    [Fact]
    public async Task ListsComeFromTheUpdateServerAndUnknownNamesAreRefused()
    {
        // The hosts list is fetched from the stub server and then merged like local text.
        var hosts = HostsEditor.Merge("127.0.0.1 localhost\r\n", await UpdateManager.GetListAsync("hosts"));
        Assert.Contains("192.0.2.10 discord.example", hosts);
        await Assert.ThrowsAsync<ArgumentException>(() => UpdateManager.GetListAsync("other"));
    }
}
