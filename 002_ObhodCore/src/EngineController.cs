/*
 * Serializes starting, stopping and switching of one engine process behind a single semaphore, so
 * these calls never interleave. IsOn reads the live process. SelectAsync stops the running
 * process, tries the new method, and on failure restarts the previous one.
 */
namespace Obhod.Core;

public interface IEngineProcess
{
    bool IsAlive { get; }
    Task StopAsync();
}

public interface IEngineRunner
{
    Task<IEngineProcess> StartAsync(string strategy);
}

public sealed class EngineController(IEngineRunner runner)
{
    private IEngineRunner runner = runner;
    /// <summary>
    /// Has one permit; every public async method takes it and releases it in finally.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IEngineProcess? process;
    public string Selected { get; private set; } = "general.bat";
    /// <summary>
    /// False when there is no process or when it has exited on its own.
    /// </summary>
    public bool IsOn => process?.IsAlive == true;
    public async Task EnableAsync()
    {
        await gate.WaitAsync();
        // Checking IsOn inside the gate stops concurrent calls from starting a second process.
        try { if (!IsOn) process = await runner.StartAsync(Selected); }
        finally { gate.Release(); }
    }
    public async Task DisableAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (process is not null) await process.StopAsync();
            process = null;
        }
        finally { gate.Release(); }
    }
    public async Task SelectAsync(string strategy, bool restart = false)
    {
        await gate.WaitAsync();
        try
        {
            // restart true forces a stop and start with the same method.
            if (strategy == Selected && !restart) return;
            var previous = Selected;
            // While off, only the name changes; the next EnableAsync uses it.
            if (!IsOn) { Selected = strategy; return; }
            await process!.StopAsync();
            process = null;
            try
            {
                process = await runner.StartAsync(strategy);
                Selected = strategy;
            }
            catch (Exception startError)
            {
                // If the previous method also fails, process stays null, so IsOn reports false.
                try { process = await runner.StartAsync(previous); }
                catch (Exception rollbackError) { throw new AggregateException("Не удалось запустить новый и предыдущий методы. Обход выключен.", startError, rollbackError); }
                // Selected still holds the previous method here, because it is set only after a
                // successful start.
                throw new IOException("Метод не запустился. Предыдущий метод восстановлен.", startError);
            }
        }
        finally { gate.Release(); }
    }
}
