/*
 * Runs the engine's bundled PowerShell test script against each given method, inside a throwaway
 * copy of the engine folder. Each method becomes a numbered stub .bat with a matching .args file
 * holding its parsed, quoted arguments. The script is patched to run without prompts and to launch
 * the copy's winws.exe with those arguments. Output lines are mapped back to method names,
 * streamed to the caller and collected into a timestamped report that is written even if the run
 * fails.
 */
using System.Text;
using Obhod.Core;

namespace Obhod.App;

public static class MethodTests
{
    public static async Task RunAsync(Runtime runtime, bool dpi, IReadOnlyList<Strategy> methods,
        CancellationToken cancellation, Action<string> output)
    {
        string temp = Path.Combine(Runtime.Data, "MethodTests");
        // Any leftover copy from an earlier run is removed so the copy starts fresh.
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Runtime.CopyDirectory(runtime.EngineRoot, temp);
        // The copied .bat files are deleted so the script finds only the numbered ones written
        // below.
        foreach (string file in Directory.GetFiles(temp, "*.bat")) File.Delete(file);
        for (int i = 0; i < methods.Count; i++)
        {
            var arguments = StrategyCatalog.Parse(File.ReadAllText(methods[i].File), temp, runtime.Settings.Game);
            // For example, the third method becomes 003.bat; the .bat is only a stub, and the real
            // command line goes into 003.bat.args, written without a BOM.
            string name = $"{i + 1:000}.bat";
            File.WriteAllText(Path.Combine(temp, name), "@echo off\r\n");
            File.WriteAllText(Path.Combine(temp, name + ".args"),
                string.Join(" ", arguments.Select(StrategyCatalog.QuoteWindowsArgument)),
                new UTF8Encoding(false));
        }

        // Each ReplaceRequired throws if its anchor text is missing, so a changed script stops the
        // run instead of waiting on a prompt or launching through cmd.
        string script = File.ReadAllText(Path.Combine(temp, "utils", "test zapret.ps1"));
        script = ReplaceRequired(script, "$testType = Read-TestType", "$testType = '" + (dpi ? "dpi" : "standard") + "'");
        script = ReplaceRequired(script, "$mode = Read-ModeSelection", "$mode = 'all'");
        script = ReplaceRequired(script, "[void][System.Console]::ReadKey($true)", "# No console prompt in GUI");
        const string processStart = "$proc = Start-Process -FilePath \"cmd.exe\" -ArgumentList \"/c `\"$($file.FullName)`\"\" -WorkingDirectory $targetDir -PassThru -WindowStyle Minimized";
        script = ReplaceRequired(script, processStart,
            "$proc = Start-Process -FilePath (Join-Path $targetDir 'bin\\winws.exe') " +
            "-ArgumentList ([IO.File]::ReadAllText($file.FullName + '.args')) " +
            "-WorkingDirectory (Join-Path $targetDir 'bin') -PassThru -WindowStyle Hidden");
        // The lookup is narrowed to the copy's winws.exe so a winws running from the main engine
        // is not counted; this replacement is optional and does not throw.
        script = script.Replace("Get-Process -Name \"winws\" -ErrorAction SilentlyContinue",
            "(Get-Process -Name 'winws' -ErrorAction SilentlyContinue | Where-Object { $_.Path -eq (Join-Path $targetDir 'bin\\winws.exe') })");
        script = ReplaceRequired(script, "$originalWinws = Get-WinwsSnapshot", "$originalWinws = @()");
        script = script.Replace("-WindowStyle Minimized", "-WindowStyle Hidden");
        script = script.Replace("[WARN] Fetch dpi suite failed.", "[ERROR] Fetch dpi suite failed.");
        string wrapper = Path.Combine(temp, "utils", "gui-tests.ps1");
        // A BOM plus UTF-8 console output let PowerShell read the script and write its non-ASCII
        // text correctly.
        File.WriteAllText(wrapper, "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n" + script, new UTF8Encoding(true));
        var report = new StringBuilder();
        try
        {
            var result = await SystemTools.PowerShellAsync("& " + SystemTools.PsQuote(wrapper), 1800, cancellation, line =>
            {
                // Placeholder names such as 001.bat are replaced with the matching method names in
                // every line.
                for (int i = 0; i < methods.Count; i++)
                    line = line.Replace($"{i + 1:000}.bat", methods[i].Name);
                line = DisplayText.Clean(line);
                lock (report) report.AppendLine(line);
                output(line);
            }, true);
            // A non-zero exit throws, but the finally block still saves whatever report was
            // collected.
            if (result.Exit != 0) throw new IOException("Проверка завершилась с ошибкой. См. результат выше.");
        }
        finally
        {
            var reportsDirectory = Path.Combine(Runtime.Data, "Reports");
            Directory.CreateDirectory(reportsDirectory);
            string reportFile = Path.Combine(reportsDirectory, $"methods-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(reportFile, report.ToString(), new UTF8Encoding(true));
            output("Отчёт сохранён: " + reportFile);
            // The temporary copy is removed after every run, whether it succeeded or failed.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    static string ReplaceRequired(string source, string oldText, string newText)
    {
        if (!source.Contains(oldText, StringComparison.Ordinal))
            throw new IOException("Формат встроенных тестов изменился. Требуется обновление приложения.");
        return source.Replace(oldText, newText, StringComparison.Ordinal);
    }
}
