/*
 * Checks two release feeds for newer versions of the program and its bypass engine, downloads each
 * package to a staging file, verifies its size and SHA-256, and holds it as a pending release
 * until it can be installed. CheckAsync fetches both releases at once and then calls
 * ApplyPendingAsync, which installs only while the engine is off and can be called again later to
 * finish. Engine installs go through a staging folder that receives the user's edited lists before
 * it replaces the live folder. Status text and the Changed event tell the UI about progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Obhod.Core;

namespace Obhod.App;

public sealed class UpdateManager
{
    private readonly Runtime runtime;
    public const string BaseUrl = "https://updates.example";
    private const string Repository = "https://api.github.com/repos/Flowseal/zapret-discord-youtube/releases/latest";
    private static readonly HttpClient http = CreateClient();
    private static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Whitelist of engine-relative paths that may be carried into a new engine version; comparison
    /// is ordinal, so a path must match exactly, including case and forward slashes.
    /// </summary>
    public static readonly HashSet<string> EditableFiles = new(StringComparer.Ordinal)
    {
        "lists/list-general-user.txt", "lists/list-exclude-user.txt", "lists/ipset-exclude-user.txt",
        "lists/list-general.txt", "lists/list-google.txt", "lists/list-exclude.txt",
        "lists/ipset-exclude.txt", "utils/targets.txt"
    };

    public UpdateManager(Runtime runtime)
    {
        this.runtime = runtime;
        checkGate = new SemaphoreSlim(1, 1);
        Status = "Проверка обновлений при запуске";
    }
    public string Status { get; private set; }
    public event Action? Changed;
    public event Action? Restarting;
    /// <summary>
    /// Allows only one CheckAsync at a time.
    /// </summary>
    private readonly SemaphoreSlim checkGate;
    /// <summary>
    /// A downloaded and verified release waits here until ApplyPendingAsync installs it; it stays
    /// set across checks while the engine is on.
    /// </summary>
    private ReleaseInfo? pendingEngine;
    private ReleaseInfo? pendingApp;
    private static HttpClient CreateClient()
    { var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) }; client.DefaultRequestHeaders.UserAgent.ParseAdd("ObhodDiscord/1.0"); return client; }
    private void Report(string message) { Status = message; runtime.Log(message); Changed?.Invoke(); }
    public static string AppVersion => typeof(UpdateManager).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Compares numerically after stripping a leading 'v': "v1.10.0" is newer than "1.9.0". An
    /// unparseable version on either side counts as not newer.
    /// </summary>
    private static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate.TrimStart('v'), out var c) && Version.TryParse(current.TrimStart('v'), out var v) && c > v;
    public async Task CheckAsync(bool manual = false)
    {
        if (!manual && !runtime.Settings.AutoUpdates) { Report("Автообновление выключено"); return; }
        // A zero timeout returns at once, so a check that starts while another runs is dropped.
        if (!await checkGate.WaitAsync(0)) return;
        try
        {
            Report("Проверяем обновления…");
            // Both requests start before either is awaited, so they run concurrently; each is
            // awaited in its own try so one failure does not block the other.
            var appTask = GetReleaseAsync($"{BaseUrl}/updates/app.json");
            var engineTask = GetEngineReleaseAsync();
            var failures = new List<string>();
            try
            {
                ReleaseInfo engine = await engineTask;
                if (IsNewer(engine.Version, runtime.Settings.EngineVersion))
                {
                    Report("Скачиваем обновление механизма…");
                    // Engine archives are capped at 16 MiB (16,777,216 bytes); installers at 350
                    // MiB.
                    await DownloadAsync(engine, "engine.zip", 16 * 1024 * 1024);
                    pendingEngine = engine;
                }
            }
            catch (Exception ex) { failures.Add("механизма"); runtime.Log("Проверка механизма: " + ex.Message); }
            try
            {
                ReleaseInfo app = await appTask;
                if (IsNewer(app.Version, AppVersion))
                {
                    Report("Скачиваем обновление приложения…");
                    await DownloadAsync(app, "setup.exe", 350L * 1024 * 1024);
                    pendingApp = app;
                }
            }
            catch (Exception ex) { failures.Add("приложения"); runtime.Log("Проверка приложения: " + ex.Message); }
            // A release left pending by an earlier check also leads here, so a later check retries
            // installing it.
            if (pendingEngine != null || pendingApp != null)
            {
                Report("Обновление готово. Применится после выключения обхода.");
                await ApplyPendingAsync();
            }
            else if (failures.Count > 0) Report("Не удалось проверить обновления " + string.Join(" и ", failures) + ". Можно повторить позже.");
            else Report("Установлены актуальные версии · " + DateTime.Now.ToString("HH:mm"));
        }
        catch (Exception ex) { Report("Обновление не применено: " + DisplayText.Clean(ex.Message)); }
        finally { checkGate.Release(); }
    }
    public async Task ApplyPendingAsync()
    {
        await runtime.Operation.WaitAsync();
        try
        {
            // While the bypass is on, nothing is installed and the pending releases are kept for
            // the next call.
            if (runtime.Engine.IsOn) return;
            if (pendingEngine is { } info)
            {
                string target = Path.Combine(Runtime.Data, "Engine", info.Version);
                string stage = target + ".staging";
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                // Extracts into a fresh staging folder so a failed extract or validation never
                // touches the live engine or an existing target.
                await using (var zip = File.OpenRead(DownloadPath("engine.zip"))) ArchivePackage.Extract(zip, stage);
                ArchivePackage.Validate(stage);
                string previous = runtime.EngineRoot;
                // The three user list files are always carried over, plus every file the settings
                // mark as edited; entries outside EditableFiles are skipped, so settings cannot
                // copy arbitrary paths.
                foreach (var rel in new[] { "lists/list-general-user.txt", "lists/list-exclude-user.txt", "lists/ipset-exclude-user.txt" }.Concat(runtime.Settings.EditedFiles))
                {
                    if (!EditableFiles.Contains(rel)) continue;
                    string oldPath = Path.Combine(previous, rel), newPath = Path.Combine(stage, rel);
                    if (File.Exists(oldPath)) { Directory.CreateDirectory(Path.GetDirectoryName(newPath)!); File.Copy(oldPath, newPath, true); }
                }
                // Only these two replaced fake files are copied from the old bin folder into the
                // new one.
                foreach (string file in runtime.Settings.ReplacedFakes)
                    if (file is "ACTIVE_DISCORD_UDP.bin" or "ACTIVE_GAME_UDP.bin")
                        File.Copy(Path.Combine(previous, "bin", file), Path.Combine(stage, "bin", file), true);
                // Validated a second time because the copied user files now sit in the staging
                // tree.
                ArchivePackage.Validate(stage);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(stage, target);
                string oldVersion = runtime.Settings.EngineVersion;
                try
                {
                    runtime.Settings.EngineVersion = info.Version;
                    var strategies = StrategyCatalog.Load(target);
                    // If the selected strategy no longer exists in the new engine, the first
                    // strategy in the catalog is selected instead.
                    if (!strategies.Any(s => s.Id == runtime.Engine.Selected)) await runtime.Engine.SelectAsync(strategies[0].Id, false);
                    runtime.ApplyFilters();
                    runtime.Save();
                }
                catch { runtime.Settings.EngineVersion = oldVersion; throw; }
                pendingEngine = null; File.Delete(DownloadPath("engine.zip"));
                runtime.Settings.LastUpdateAt = DateTime.Now;
                runtime.Save();
                // Failure to delete the old engine folder is only logged; the update still counts
                // as applied.
                try { Directory.Delete(previous, true); } catch (Exception ex) { runtime.Log("Не удалось убрать предыдущие файлы механизма: " + ex.Message); }
                Report("Механизм обновлён до " + info.Version);
            }
            if (pendingApp is { } app)
            {
                string setup = DownloadPath("setup.exe");
                // Checked again because the installer sat on disk between download and launch.
                await VerifyAsync(setup, app);
                var start = new ProcessStartInfo(setup) { UseShellExecute = true };
                start.ArgumentList.Add("/S");
                start.ArgumentList.Add("/UPDATE");
                // Passes this process's id to the installer along with the silent and update
                // switches.
                start.ArgumentList.Add("/WAITPID=" + Environment.ProcessId);
                start.ArgumentList.Add("/OPEN");
                if (Process.Start(start) == null) throw new IOException("Не удалось запустить установщик обновления.");
                runtime.Settings.LastUpdateAt = DateTime.Now;
                runtime.Save();
                pendingApp = null;
                Restarting?.Invoke();
            }
        }
        finally
        {
            runtime.Operation.Release();
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// The 8-second limit covers only fetching the JSON; ValidateInfo then rejects bad versions,
    /// hashes or URLs.
    /// </summary>
    private static async Task<ReleaseInfo> GetReleaseAsync(string url)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var info = JsonSerializer.Deserialize<ReleaseInfo>(await http.GetStringAsync(url, timeout.Token), json) ?? throw new IOException("Пустой ответ сервера.");
        ValidateInfo(info); return info;
    }
    /// <summary>
    /// Reads the latest release from the GitHub API and uses its first .zip asset; any failure,
    /// including a missing sha256 digest, falls back to the update server's engine.json.
    /// </summary>
    private static async Task<ReleaseInfo> GetEngineReleaseAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var doc = JsonDocument.Parse(await http.GetStringAsync(Repository, timeout.Token));
            var root = doc.RootElement;
            var asset = root.GetProperty("assets").EnumerateArray().First(a => a.GetProperty("name").GetString()!.EndsWith(".zip"));
            string? digest = asset.GetProperty("digest").GetString();
            if (digest is null || !digest.StartsWith("sha256:")) throw new IOException("Не опубликована контрольная сумма.");
            var info = new ReleaseInfo(
                root.GetProperty("tag_name").GetString()!.TrimStart('v'),
                asset.GetProperty("browser_download_url").GetString()!,
                digest[7..], asset.GetProperty("size").GetInt64());
            ValidateInfo(info);
            return info;
        }
        catch { return await GetReleaseAsync($"{BaseUrl}/updates/engine.json"); }
    }
    private static void ValidateInfo(ReleaseInfo info)
    {
        // The hash must be exactly 64 hex digits, one SHA-256 value.
        if (!Version.TryParse(info.Version, out _) || !Regex.IsMatch(info.Sha256, "^[a-fA-F0-9]{64}$")) throw new IOException("Некорректные данные обновления.");
        var uri = new Uri(info.Url);
        // Accepts only https URLs on the update server's host, or on github.com under that
        // repository's release download path.
        if (uri.Scheme != "https" || uri.Host != new Uri(BaseUrl).Host && (uri.Host != "github.com" || !uri.AbsolutePath.StartsWith("/Flowseal/zapret-discord-youtube/releases/download/", StringComparison.OrdinalIgnoreCase))) throw new IOException("Недопустимый адрес обновления.");
    }
    private static string DownloadPath(string name)
    {
        string dir = Path.Combine(Runtime.Data, "Downloads"); Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }
    private static async Task DownloadAsync(ReleaseInfo info, string name, long maxBytes)
    {
        // Rejects a declared size of zero or less, or one above the cap, before any network
        // traffic.
        if (info.Size <= 0 || info.Size > maxBytes) throw new IOException("Неподдерживаемый размер обновления.");
        string target = DownloadPath(name), part = target + ".part";
        try
        {
            using var response = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(part))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // The 5-minute limit covers reading the body; the client's own timeout covers the
                // request up to the response headers.
                while (await input.ReadAsync(buffer, timeout.Token) is var read and > 0)
                {
                    total += read;
                    // Stops as soon as the stream passes the declared size, so an oversized
                    // response is never written in full.
                    if (total > info.Size || total > maxBytes) throw new IOException("Размер загрузки превышает ожидаемый.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                }
            }
            // Verified while still named .part; only a matching file replaces the previous
            // download.
            await VerifyAsync(part, info);
            File.Move(part, target, true);
        }
        finally { File.Delete(part); }
    }
    private static async Task VerifyAsync(string file, ReleaseInfo info)
    {
        await using var stream = File.OpenRead(file);
        // The length must equal the declared size exactly; ToHexString gives uppercase hex, so the
        // comparison ignores case.
        if (stream.Length != info.Size || !Convert.ToHexString(await SHA256.HashDataAsync(stream)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Контрольная сумма обновления не совпала. Установка отменена.");
    }
    public static async Task<string> GetListAsync(string name)
    {
        // An unknown name throws before any request, outside the fallback try.
        string leaf = name switch
        {
            "hosts" => "hosts",
            "ipset" => "ipset-service.txt",
            _ => throw new ArgumentException("Неизвестный список")
        };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // If the raw GitHub file fails for any reason, the same file is fetched from the update
        // server with its own 10-second limit.
        try { return await http.GetStringAsync("https://raw.githubusercontent.com/Flowseal/zapret-discord-youtube/main/.service/" + leaf, timeout.Token); }
        catch
        {
            using var fallback = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await http.GetStringAsync($"{BaseUrl}/updates/{leaf}", fallback.Token);
        }
    }
}
