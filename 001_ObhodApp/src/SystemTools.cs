/*
 * Runs PowerShell script text for the method tests: Windows PowerShell on Windows, pwsh elsewhere,
 * without profile and without prompts. Every output and error line goes to the caller as it
 * arrives; the process is killed on timeout or cancellation.
 */
using System.Diagnostics;
using System.Text;
namespace Obhod.App;

public sealed record PowerShellResult(int Exit);

public static class SystemTools
{
    /// <summary>
    /// Makes a single-quoted PowerShell literal, in which only a single quote needs doubling.
    /// </summary>
    public static string PsQuote(string text) => "'" + text.Replace("'", "''") + "'";

    public static async Task<PowerShellResult> PowerShellAsync(string script, int timeoutSeconds, CancellationToken cancellation, Action<string> onLine, bool bypassPolicy)
    {
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        // The bundled test script is not signed, so the execution policy is bypassed for this run.
        if (bypassPolicy) { start.ArgumentList.Add("-ExecutionPolicy"); start.ArgumentList.Add("Bypass"); }
        start.ArgumentList.Add("-Command");
        start.ArgumentList.Add(script);
        using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить PowerShell.");
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            if (cancellation.IsCancellationRequested) throw;
            throw new TimeoutException("PowerShell не завершился за отведённое время.");
        }
        return new PowerShellResult(process.ExitCode);
    }
}
