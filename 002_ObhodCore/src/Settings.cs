/*
 * Stores user settings as JSON. Read falls back to defaults when the file is missing or
 * deserializes to null, and Save writes through a temporary file.
 */
using System.Text.Json;
namespace Obhod.Core;

public enum GameMode { Off, All, Tcp, Udp }
public enum IpMode { None, Loaded, Any }

public sealed class Settings
{
    public string Strategy { get; set; } = "general.bat";
    public GameMode Game { get; set; } = GameMode.Off;
    public IpMode Ips { get; set; } = IpMode.None;
    public bool AutoUpdates { get; set; } = true;
    public DateTime? LastUpdateAt { get; set; }
    public string EngineVersion { get; set; } = "1.10.2";
    public HashSet<string> EditedFiles { get; set; } = [];
    public HashSet<string> ReplacedFakes { get; set; } = [];

    public static Settings Read(string path) => File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new() : new();
    public void Save(string path)
    {
        // The .tmp file is moved over path with overwrite, so the old file is replaced only after
        // the full write.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }
}
