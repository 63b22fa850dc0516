using System.IO;
using System.Linq;
using System.Threading;
using Braretro.Common.Utility;
using TelvoVex.Common.Debugger;
using TelvoVex.Common.Debugger.Logs;
using TelvoVex.UI.Debugger;
using TelvoVex.UI.Debugger.Logs;
using Xunit;

namespace Braretro.Tests.Debugger;

/// <summary>
/// The debugger's log work that runs apart from its windows: a session's log folder read into a
/// process tree, a log normalized, filtered and cut into a delta log, and a document's entry in the
/// saved workspace.
/// </summary>
public class SessionLogTests
{
    // A trace line as the VM writes it: the process, its tick count and thread, then the fields.
    static string Line(int pid, uint tick, string fields) => $"pid:0x{pid:x}, tick:0x{tick:x}, tid:0x4, {fields}";

    static string Header(uint tick, string commandLine, int pid) =>
        Line(pid, tick, $"lvl:log, func:VmMain, log:\"Start of diagnostic log for process with command line: {commandLine}, current pid: 0x{pid:x}, start time: 2026-01-02 03:04:05\"");

    // A parent that spawns one child it has a log of, and one it has none of.
    static void WriteSession(string dir)
    {
        File.WriteAllLines(Path.Combine(dir, "xclog_0x100.txt"), new[]
        {
            Header(0x1000, "C:\\app\\parent.exe", 0x100),
            Line(0x100, 0x1001, "lvl:log, func:VmInit, log:\"final composed vm flags: 0x2 0x5\""),
            Line(0x100, 0x1002, "lvl:log, func:VmInit, log:\"Call application entry point\""),
            Line(0x100, 0x1003, "lvl:ent, func:CreateProcessInternalW, commandline:\"C:\\app\\child.exe -x\""),
            Line(0x100, 0x1004, "lvl:ent, func:CreateProcessInternalW, commandline:\"C:\\app\\gone.exe\""),
            Line(0x100, 0x1100, "lvl:err, func:NtOpenFile, status:0xc0000034"),
        });
        File.WriteAllLines(Path.Combine(dir, "xclog_0x200.txt"), new[]
        {
            Header(0x1010, "C:\\app\\child.exe -x", 0x200),
            Line(0x200, 0x1011, "lvl:log, func:VmInit, log:\"Parent process pid: 0x100\""),
        });
    }

    [Fact]
    public void ASessionFolderReadsIntoATreeOfItsProcesses()
    {
        using var tmp = new TempDirectory();
        WriteSession(tmp.TempPath);

        LogTree tree = LogTree.Build(tmp.TempPath, CancellationToken.None);

        var parent = Assert.IsAssignableFrom<LogFile>(Assert.Single(tree));
        Assert.Equal(0x100, parent.Pid);
        Assert.Equal(0x5u, parent.VmFlags);
        Assert.Equal(0x2ul, parent.VmFlagsEx);
        Assert.Equal(3, parent.EndOfVmInitLine);
        Assert.Equal(2, tree.FullSet.Count());

        Assert.Equal(2, parent.Children.Count);
        var child = Assert.IsAssignableFrom<LogFile>(parent.Children[0]);
        Assert.Equal(0x200, child.Pid);
        Assert.Equal(0x100, child.ParentPid);
        Assert.Same(parent, Assert.Single(child.Parents));
        Assert.IsType<UnresolvedLogPlaceholder>(parent.Children[1]);
    }

    [Fact]
    public void NormalizingDropsPerRunLinesAndNamesTheSandboxAndTheRulesFileCanBeEdited()
    {
        using var tmp = new TempDirectory();
        string log = Path.Combine(tmp.TempPath, "xclog_0x100.txt");
        File.WriteAllLines(log, new[]
        {
            Line(0x100, 0x1, "lvl:log, func:VmInit, log:\"Setting sandbox path to: C:\\Sandbox\\Run42\""),
            Line(0x100, 0x2, "lvl:ent, func:NtCreateFile, name:\"C:\\Sandbox\\Run42\\a.txt\""),
            Line(0x100, 0x3, "lvl:ent, func:NtClose, handle:0x1a4"),
            Line(0x100, 0x4, "lvl:ent, func:NtOpenKey, name:\"Machine\\Software\\Vendor\""),
        });
        string rulesPath = Path.Combine(tmp.TempPath, "rules", "normalization.json");
        string output = Path.Combine(tmp.TempPath, "out.txt");

        // The rules as the debugger composes them for a log: its sandbox path, then the rules file,
        // which a first use writes with the built-in rules.
        TextFileProcessor.Process(log, output, new CompositionRule(new NormalizeSandboxPathRule(log), new NormalizationRule(rulesPath)), CancellationToken.None);
        string text = File.ReadAllText(output);
        Assert.True(File.Exists(rulesPath));
        Assert.Contains("name:\"[sandbox-path]\\a.txt\"", text);
        Assert.DoesNotContain("ntclose", text);
        Assert.Contains("machine\\software\\vendor", text);

        // A rule the user adds to the file is read on the next load.
        string json = File.ReadAllText(rulesPath);
        int patterns = json.IndexOf('[');
        File.WriteAllText(rulesPath, json.Insert(patterns + 1, "{\"pattern\":\"^.*func\\\\:ntopenkey.*\",\"replacement\":\"\"},"));
        TextFileProcessor.Process(log, output, new CompositionRule(new NormalizeSandboxPathRule(log), new NormalizationRule(rulesPath)), CancellationToken.None);
        Assert.DoesNotContain("vendor", File.ReadAllText(output));
    }

    [Fact]
    public void TheErrorFilterKeepsErrorLinesInACachedFileBesideTheLog()
    {
        using var tmp = new TempDirectory();
        WriteSession(tmp.TempPath);
        string log = Path.Combine(tmp.TempPath, "xclog_0x100.txt");

        string filtered = LogsUtil.GenerateFilteredLogFile(log, "err", FilterRules.ErrorRules, CancellationToken.None);

        Assert.Equal(Path.Combine(tmp.TempPath, ".dbg"), Path.GetDirectoryName(filtered));
        Assert.EndsWith(".err.filt.txt", filtered);
        Assert.Equal(new[] { Line(0x100, 0x1100, "lvl:err, func:NtOpenFile, status:0xc0000034") }, File.ReadAllLines(filtered));
        // The same log and filter give the file already made.
        File.WriteAllText(filtered, "kept");
        Assert.Equal(filtered, LogsUtil.GenerateFilteredLogFile(log, "err", FilterRules.ErrorRules, CancellationToken.None));
        Assert.Equal("kept", File.ReadAllText(filtered));
    }

    [Fact]
    public void AnInventoryReportWithoutStatusCountsIsNotTheCachedOneWithThem()
    {
        using var tmp = new TempDirectory();
        WriteSession(tmp.TempPath);
        string log = Path.Combine(tmp.TempPath, "xclog_0x100.txt");
        File.AppendAllLines(log, new[] { Line(0x100, 0x1200, "lvl:err, func:NtOpenFile, status:0xc0000034, path:\"C:\\app\\x.txt\"") });

        string counted = LogsUtil.GenerateInventoryReport(log, null, true, true, null, CancellationToken.None);
        string plain = LogsUtil.GenerateInventoryReport(log, null, true, false, null, CancellationToken.None);

        Assert.Contains("    0xc0000034 (1)", File.ReadAllLines(counted));
        Assert.Contains("    0xc0000034", File.ReadAllLines(plain));
        Assert.DoesNotContain("    0xc0000034 (1)", File.ReadAllLines(plain));
    }

    [Fact]
    public void ADeltaLogKeepsTheStartAndWhatTheLongerLogAdds()
    {
        using var tmp = new TempDirectory();
        WriteSession(tmp.TempPath);
        string before = Path.Combine(tmp.TempPath, "xclog_0x100.txt");
        string after = Path.Combine(tmp.TempPath, "xclog_0x100-after.txt");
        var lines = File.ReadAllLines(before).ToList();
        lines.Add(Line(0x100, 0x1200, "lvl:log, func:Main, log:\"later\""));
        File.WriteAllLines(after, lines);

        LogFile delta = LogsUtil.GenerateDeltaLog(LogFile.Create(before, CancellationToken.None), LogFile.Create(after, CancellationToken.None), CancellationToken.None);

        Assert.IsType<DeltaLogFile>(delta);
        Assert.Equal(Path.Combine(tmp.TempPath, "xclog_0x100-after-DELTA.txt"), delta.Path);
        Assert.Equal(lines.Take(3).Concat(new[] { "...", lines.Last() }), File.ReadAllLines(delta.Path));

        var other = Path.Combine(tmp.TempPath, "xclog_0x200.txt");
        Assert.Throws<System.InvalidOperationException>(() =>
            LogsUtil.GenerateDeltaLog(LogFile.Create(before, CancellationToken.None), LogFile.Create(other, CancellationToken.None), CancellationToken.None));
    }

    [Fact]
    public void ADocumentsWorkspaceEntryLoadsBackWithItsPaths()
    {
        var doc = new DocumentSerializationObject { LeftPath = "C:\\Logs\\Jürgen\\a", RightPath = "C:\\Logs\\b" };

        string json = doc.Serialize();
        var loaded = DocumentSerializationObject.Deserialize(json);

        // Members without a value are left out.
        Assert.DoesNotContain("content", json);
        Assert.Equal(doc.LeftPath, loaded.LeftPath);
        Assert.Equal(doc.RightPath, loaded.RightPath);
        Assert.Null(loaded.Path);
    }
}
