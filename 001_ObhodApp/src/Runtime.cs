/*
 * Holds what the window, UpdateManager and MethodTests share: the settings in the data folder, the
 * engine folder of the installed engine version, the engine controller and the operation gate. At
 * the first start the engine folder is filled from the package shipped beside the app. The engine
 * folder follows Settings.EngineVersion, so an update switches it by changing the version.
 */
using Obhod.Core;
namespace Obhod.App;

public sealed class Runtime
{
    public static string Data => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Obhod")).FullName;
    static string SettingsFile => Path.Combine(Data, "settings.json");
    public Settings Settings { get; } = Settings.Read(SettingsFile);
    public string EngineRoot => Path.Combine(Data, "Engine", Settings.EngineVersion);
    public EngineController Engine { get; }
    /// <summary>
    /// Has one permit; the window and UpdateManager hold it around every change.
    /// </summary>
    public SemaphoreSlim Operation { get; } = new(1, 1);

    public Runtime()
    {
        if (!Directory.Exists(EngineRoot)) CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Engine"), EngineRoot);
        ArchivePackage.EnsureUserLists(EngineRoot);
        Engine = new EngineController(new EngineRunner(() => EngineRoot, () => Settings.Game));
        // The engine is off here, so this only restores the name of the saved method.
        Engine.SelectAsync(Settings.Strategy).GetAwaiter().GetResult();
    }

    public void Save()
    {
        Settings.Strategy = Engine.Selected;
        Settings.Save(SettingsFile);
    }

    public void Log(string message) => File.AppendAllText(Path.Combine(Data, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");

    public async Task SetGameModeAsync(GameMode mode)
    {
        Settings.Game = mode;
        // A running method is restarted so that its arguments take the new game filter.
        if (Engine.IsOn) await Engine.SelectAsync(Engine.Selected, true);
    }

    /// <summary>
    /// Loaded keeps the list the package shipped; None leaves only the placeholder address and Any
    /// matches every address.
    /// </summary>
    public void ApplyFilters()
    {
        var list = Path.Combine(EngineRoot, "lists", "ipset-all.txt");
        if (Settings.Ips == IpMode.None) File.WriteAllText(list, "203.0.113.113/32\n");
        else if (Settings.Ips == IpMode.Any) File.WriteAllText(list, "0.0.0.0/0\n");
    }

    public static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (var directory in Directory.GetDirectories(source)) CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }
}
