/*
 * Starts the engine binary of the current engine folder with the arguments that one method script
 * gives for the current GameMode. Both are read at every start, because an update switches the
 * folder and the game filter switches the mode. A process that has already exited half a second
 * after start counts as a failed start.
 */
using System.Diagnostics;
namespace Obhod.Core;

public sealed class EngineRunner(Func<string> engineRoot, Func<GameMode> game) : IEngineRunner
{
    public async Task<IEngineProcess> StartAsync(string strategy)
    {
        var root = engineRoot();
        var start = new ProcessStartInfo(Path.Combine(root, "bin", "winws.exe")) { WorkingDirectory = Path.Combine(root, "bin"), UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in StrategyCatalog.Parse(File.ReadAllText(Path.Combine(root, strategy)), root, game())) start.ArgumentList.Add(arg);
        var process = Process.Start(start) ?? throw new IOException("Не удалось запустить механизм.");
        await Task.Delay(500);
        if (process.HasExited) throw new IOException("Механизм завершился сразу после запуска, код " + process.ExitCode + ".");
        return new EngineProcess(process);
    }
}

sealed class EngineProcess(Process process) : IEngineProcess
{
    public bool IsAlive => !process.HasExited;
    public async Task StopAsync()
    {
        if (!process.HasExited) process.Kill(true);
        await process.WaitForExitAsync();
    }
}
