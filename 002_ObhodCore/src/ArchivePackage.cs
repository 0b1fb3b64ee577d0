/*
 * Unpacks an engine update archive into a folder, then checks that folder before use. Extract
 * checks every entry first: it rejects the whole archive on entry count, any disallowed path
 * segment, symbolic-link entries or too large a total length. Only then does it write files,
 * stripping one shared top-level folder when every file has it. Validate requires a fixed set of
 * files and an executable header on the engine binary. It also creates the user list files and
 * expands every method script for every GameMode to confirm that each referenced package file
 * exists.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
namespace Obhod.Core;

public static class ArchivePackage
{
    public static void Extract(Stream stream, string target)
    {
        // leaveOpen is true, so the caller keeps ownership of the stream.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
        if (archive.Entries.Count > 2000) throw new InvalidDataException("Слишком много файлов в обновлении.");
        long total = 0;
        // Directory entries, whose names end in '/', are skipped; their folders are created from
        // the file paths later.
        var entries = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToArray();
        foreach (var entry in entries)
        {
            // A segment fails if it is empty, "." or "..", contains a listed character, ends with
            // a dot or space, or is a reserved device name such as "nul.txt". A leading '/' or
            // Unix symbolic-link attributes also fail the entry.
            if (entry.FullName.Split('/').Any(s => s == ".." || s == "." || s.IndexOfAny(new[] { ':', '\\', '\0', '<', '>', '|', '?', '*' }) >= 0 || s.Length == 0 || s.EndsWith('.') || s.EndsWith(' ') || Regex.IsMatch(s, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)) || entry.FullName.StartsWith('/') || ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)) throw new InvalidDataException("Небезопасный путь в архиве.");
            // Sums the declared uncompressed lengths of all files; this loop runs before anything
            // is written, so a rejected archive leaves target untouched.
            total += entry.Length;
            if (total > 268435456) throw new InvalidDataException("Слишком большой архив механизма.");
        }
        // Example: "pkg/bin/a.exe" and "pkg/service.bat" share "pkg", so both lose that prefix; a
        // single root-level file such as "service.bat" makes rooted false.
        var rooted = entries.Length > 0 && entries.All(e => e.FullName.Contains('/') && e.FullName.Split('/')[0] == entries[0].FullName.Split('/')[0]);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var name = rooted ? entry.FullName[(entry.FullName.IndexOf('/') + 1)..] : entry.FullName;
            // The comparison ignores case, so "Bin/A.dll" and "bin/a.dll" collide after prefix
            // stripping.
            if (!seen.Add(name)) throw new InvalidDataException("Повторяющийся файл в архиве.");
            var dest = Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // overwrite is false, so a file that already exists in target makes extraction throw.
            entry.ExtractToFile(dest, false);
        }
    }

    public static void Validate(string root)
    {
        foreach (var required in new[] { "bin/winws.exe", "bin/WinDivert.dll", "bin/WinDivert64.sys", "bin/cygwin1.dll", "lists/ipset-all.txt", "utils/targets.txt", "utils/test zapret.ps1", "service.bat" })
            if (!File.Exists(Path.Combine(root, required))) throw new InvalidDataException("В пакете отсутствует обязательный файл: " + required);
        if (!File.ReadAllBytes(Path.Combine(root, "bin/winws.exe")).Take(2).SequenceEqual(new byte[] { 0x4D, 0x5A })) throw new InvalidDataException("Повреждён исполняемый файл механизма.");
        EnsureUserLists(root);
        var strategies = StrategyCatalog.Load(root);
        if (strategies.Count == 0) throw new InvalidDataException("В пакете нет методов.");
        foreach (var strategy in strategies)
            foreach (var mode in Enum.GetValues<GameMode>())
                foreach (var arg in StrategyCatalog.Parse(File.ReadAllText(strategy.File), root, mode))
                {
                    // Takes the text after the first '=', or the whole argument when there is
                    // none, because IndexOf returns -1 and the slice then starts at 0.
                    var value = arg[(arg.IndexOf('=') + 1)..];
                    // Only values pointing inside root are checked; paths elsewhere pass.
                    if (value.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) && !File.Exists(value)) throw new InvalidDataException("В методе отсутствует файл: " + Path.GetFileName(value));
                }
    }

    public static void EnsureUserLists(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "lists"));
        foreach (var file in new[] { "list-general-user.txt", "list-exclude-user.txt", "ipset-exclude-user.txt" })
        {
            var path = Path.Combine(root, "lists", file);
            // Creates only missing files, each with one placeholder line; existing user lists are
            // kept.
            if (!File.Exists(path)) File.WriteAllText(path, file.StartsWith("ipset") ? "203.0.113.113/32\n" : "domain.example.abc\n");
        }
    }
}
