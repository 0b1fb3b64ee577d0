/*
 * Keeps one marked block in hosts file text. Merge validates the incoming lines, drops any earlier
 * block through Remove and appends a new block at the end.
 */
using System.Net;
namespace Obhod.Core;

public static class HostsEditor
{
    public const string Begin = "# BEGIN OBHOD DISCORD";
    public const string End = "# END OBHOD DISCORD";

    public static string Remove(string content)
    {
        var b = content.IndexOf(Begin, StringComparison.Ordinal);
        if (b < 0) return content;
        var e = content.IndexOf(End, b, StringComparison.Ordinal);
        if (e < 0) throw new InvalidDataException("Незавершённый блок приложения в hosts. Исправьте файл вручную.");
        // Cuts from the start of Begin to the end of End, trims trailing whitespace and ends with
        // one CRLF; only the first block is removed.
        return content.Remove(b, e + End.Length - b).TrimEnd() + "\r\n";
    }

    public static string Merge(string existing, string incoming)
    {
        var lines = incoming.Split('\n').Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0).ToArray();
        // Each line needs an IP address followed by at least one valid host name; an empty list is
        // rejected too.
        if (lines.Length == 0 || lines.Any(l => { var p = l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries); return p.Length < 2 || !IPAddress.TryParse(p[0], out _) || p.Skip(1).Any(x => Uri.CheckHostName(x) == UriHostNameType.Unknown); })) throw new InvalidDataException("Получен некорректный список hosts.");
        return Remove(existing).TrimEnd() + "\r\n\r\n" + Begin + "\r\n" + string.Join("\r\n", lines) + "\r\n" + End + "\r\n";
    }
}
