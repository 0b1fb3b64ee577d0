/*
 * Finds method scripts and turns one into engine arguments. Load lists general*.bat files in
 * numeric order, with general.bat first. Parse extracts the continued start command, expands known
 * variables for the chosen GameMode and splits the result into tokens that respect quotes and must
 * all begin with "--". QuoteWindowsArgument wraps one argument for a Windows command line.
 */
using System.Text.RegularExpressions;
namespace Obhod.Core;

public sealed record Strategy(string Id, string Name, string File)
{
    public override string ToString() => Name;
}

public static class StrategyCatalog
{
    public static List<Strategy> Load(string root)
    {
        // Digit runs are padded to eight places, so "general (10).bat" sorts after "general
        // (2).bat"; general.bat maps to "" and comes first. Display names follow sorted position,
        // so adding a file can renumber the others.
        return Directory.GetFiles(root, "general*.bat")
            .OrderBy(x => Path.GetFileName(x) == "general.bat" ? "" : Regex.Replace(Path.GetFileName(x), @"\d+", m => m.Value.PadLeft(8, '0')), StringComparer.OrdinalIgnoreCase)
            .Select((file, i) => new Strategy(Path.GetFileName(file), $"Метод {i + 1:00}", file))
            .ToList();
    }

    public static List<string> Parse(string script, string root, GameMode game)
    {
        // Captures everything after the quoted winws.exe path on the first matching start line,
        // together with all following lines.
        var command = Regex.Match(script, "(?im)^start[^\r\n]*?\"[^\"\r\n]*winws\\.exe\"(?<args>[^\r\n]*(?:\\r?\\n[^\r\n]*)*)");
        if (!command.Success) throw new InvalidDataException("В методе не найдена команда запуска.");
        var raw = new System.Text.StringBuilder();
        foreach (var line in command.Groups["args"].Value.Split('\n'))
        {
            var l = line.TrimEnd('\r', ' ', '\t');
            raw.Append(l.EndsWith('^') ? l[..^1] : l).Append(' ');
            // Stops at the first line without a trailing caret, which is the batch line
            // continuation.
            if (!l.EndsWith('^')) break;
        }
        // Uses a backslash if root already contains one, so expanded paths match the style of
        // root.
        var sep = root.Contains('\\') ? "\\" : Path.DirectorySeparatorChar.ToString();
        var expectedRoot = root.TrimEnd('/', '\\') + sep;
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["BIN"] = expectedRoot + "bin" + sep, ["LISTS"] = expectedRoot + "lists" + sep, ["GameFilter"] = game == GameMode.Off ? "12" : "1024-65535" };
        variables["GameFilterTCP"] = game is GameMode.Tcp or GameMode.All ? "1024-65535" : "12";
        variables["GameFilterUDP"] = game is GameMode.All or GameMode.Udp ? "1024-65535" : "12";
        // Any %NAME% missing from the table throws instead of passing through.
        var expanded = Regex.Replace(raw.ToString(), "%([^%]+)%", m => variables.TryGetValue(m.Groups[1].Value, out var value) ? value : throw new InvalidDataException("Неизвестная переменная метода: " + m.Groups[1].Value));
        var result = new List<string>(); var current = new System.Text.StringBuilder(); var quoted = false;
        foreach (var ch in expanded)
        {
            // Quote characters toggle quoting and are dropped; whitespace inside quotes stays in
            // the token.
            if (ch == '"') quoted = !quoted;
            else if (char.IsWhiteSpace(ch) && !quoted) { if (current.Length > 0) { result.Add(current.ToString()); current.Clear(); } }
            else current.Append(ch);
        }
        if (quoted) throw new InvalidDataException("Незакрытая кавычка в методе.");
        if (current.Length > 0) result.Add(current.ToString());
        if (result.Count == 0 || result.Any(x => !x.StartsWith("--", StringComparison.Ordinal))) throw new InvalidDataException("Неподдерживаемый формат параметров метода.");
        return result;
    }
    public static string QuoteWindowsArgument(string arg)
    {
        var sb = new System.Text.StringBuilder("\"");
        int slashes = 0;
        foreach (var ch in arg)
        {
            if (ch == '\\') { slashes++; continue; }
            // Backslashes are counted and written only once the next character is known: doubled
            // plus one before a quote, unchanged otherwise.
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch); slashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote; for example a\
        // becomes "a\\".
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }
}
