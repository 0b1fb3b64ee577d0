// Tests of the core rules: method parsing, package checks, hosts editing and the engine controller
// over the real runner and the stand-in engine from stubs/.
using System.IO.Compression;
using Obhod.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    static readonly string Package = Path.Combine(AppContext.BaseDirectory, "Engine");

    internal static string CopyPackage()
    {
        // Each call copies into a new temp folder, so a test can edit or break its copy without
        // touching the shared package or other tests.
        var root = Path.Combine(Path.GetTempPath(), "obhod-" + Guid.NewGuid().ToString("N"));
        Obhod.App.Runtime.CopyDirectory(Package, root);
        return root;
    }

    [Fact]
    public void ParseExpandsVariablesForTheGameModeAndRejectsUnknownOnes()
    {
        // Start, the title, /min and the engine path are dropped. The caret joins the next line,
        // and the line after a plain break is ignored. %LISTS% becomes /e/lists/, and the quotes
        // keep "my list.txt" as one argument. For Tcp the TCP filter is 1024-65535 and the UDP
        // filter is 12.
        var args = StrategyCatalog.Parse("start \"x\" /min \"%BIN%winws.exe\" --a=%GameFilterTCP% ^\r\n--b=\"%LISTS%my list.txt\" --c=%GameFilterUDP%\r\nnext", "/e", GameMode.Tcp);
        Assert.Equal(["--a=1024-65535", "--b=/e/lists/my list.txt", "--c=12"], args);
        Assert.Throws<InvalidDataException>(() => StrategyCatalog.Parse("start \"%BIN%winws.exe\" --a=%Other%", "/e", GameMode.Off));
        // An argument with a single dash is refused, just as an unknown variable is.
        Assert.Throws<InvalidDataException>(() => StrategyCatalog.Parse("start \"%BIN%winws.exe\" -a", "/e", GameMode.Off));
        // Following Windows argument rules, each inner quote gets a backslash, and the final
        // backslash is doubled so it cannot escape the added closing quote.
        Assert.Equal("\"a \\\"b\\\" c\\\\\"", StrategyCatalog.QuoteWindowsArgument("a \"b\" c\\"));
    }

    [Fact]
    public void ValidateNeedsTheEngineHeaderAndEveryFileAMethodNames()
    {
        var root = CopyPackage();
        Assert.Throws<InvalidDataException>(() => ArchivePackage.Validate(root));
        File.WriteAllText(Path.Combine(root, "bin", "winws.exe"), "MZ");
        ArchivePackage.Validate(root);
        Assert.Equal(["general.bat", "general (ALT).bat"], StrategyCatalog.Load(root).Select(s => s.Id));
        // Removing a list that a method refers to makes the package invalid again.
        File.Delete(Path.Combine(root, "lists", "list-general.txt"));
        Assert.Throws<InvalidDataException>(() => ArchivePackage.Validate(root));
    }

    [Fact]
    public void ExtractStripsTheSharedFolderAndRejectsEscapingPaths()
    {
        // Builds a zip in memory in which each entry holds its own name. leaveOpen keeps the
        // stream usable after the archive is disposed, and the position is rewound so the zip can
        // be read.
        static MemoryStream Zip(params string[] names)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var name in names) using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
            stream.Position = 0;
            return stream;
        }
        var target = Path.Combine(Path.GetTempPath(), "obhod-" + Guid.NewGuid().ToString("N"));
        // Both entries share pkg/, which is stripped, so pkg/bin/a.dll lands at target/bin/a.dll.
        ArchivePackage.Extract(Zip("pkg/service.bat", "pkg/bin/a.dll"), target);
        Assert.True(File.Exists(Path.Combine(target, "bin", "a.dll")));
        var other = target + "-2";
        Assert.Throws<InvalidDataException>(() => ArchivePackage.Extract(Zip("ok.txt", "../evil.txt"), other));
        // A rejected archive leaves no target folder behind.
        Assert.False(Directory.Exists(other));
    }

    [Fact]
    public void HostsMergeReplacesTheEarlierBlockAndRejectsBadLines()
    {
        var once = HostsEditor.Merge("127.0.0.1 localhost\r\n", "192.0.2.1 a.example # note\n");
        var twice = HostsEditor.Merge(once, "192.0.2.2 b.example\n");
        // The second merge replaces the first block instead of adding another. The result keeps
        // the original text, then a blank separator line, then the block with CRLF line ends.
        Assert.Equal("127.0.0.1 localhost\r\n\r\n# BEGIN OBHOD DISCORD\r\n192.0.2.2 b.example\r\n# END OBHOD DISCORD\r\n", twice);
        Assert.Throws<InvalidDataException>(() => HostsEditor.Merge(once, "not-an-ip b.example\n"));
        // A begin marker without a matching end marker is refused.
        Assert.Throws<InvalidDataException>(() => HostsEditor.Remove("x\r\n" + HostsEditor.Begin + "\r\n1.2.3.4 a\r\n"));
    }

    [Fact]
    public async Task ControllerStartsStopsAndRollsBackAFailedMethod()
    {
        var root = CopyPackage();
        ArchivePackage.EnsureUserLists(root);
        var engine = new EngineController(new EngineRunner(() => root, () => GameMode.Off));
        await engine.EnableAsync();
        Assert.True(engine.IsOn);
        // The stand-in engine exits at once when a list it is given is missing.
        File.WriteAllText(Path.Combine(root, "general (2).bat"), "start \"e\" \"%BIN%winws.exe\" --hostlist=\"%LISTS%missing.txt\"\r\n");
        // After the failed switch the engine is still on and the previous method is still
        // selected.
        await Assert.ThrowsAsync<IOException>(() => engine.SelectAsync("general (2).bat"));
        Assert.True(engine.IsOn);
        Assert.Equal("general.bat", engine.Selected);
        await engine.SelectAsync("general (ALT).bat");
        Assert.Equal("general (ALT).bat", engine.Selected);
        await engine.DisableAsync();
        Assert.False(engine.IsOn);
    }
}
