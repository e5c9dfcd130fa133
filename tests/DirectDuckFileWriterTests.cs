using System;
using System.IO;
using Xunit;

// The library is static, so its tests run one at a time. Run them with stubs/run (README).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DirectDuckFileWriterTests : IDisposable {
    readonly string folder = Directory.CreateTempSubdirectory("duck").FullName;
    public DirectDuckFileWriterTests() { DirectDuckFileWriter.ReportFile = Path.Combine(folder, "report.log"); DirectDuckFileWriter.InstallerProcessId = 0; }
    public void Dispose() { Directory.Delete(folder, true); }
    string Report() { return File.ReadAllText(DirectDuckFileWriter.ReportFile); }
    string Make(string name, string text) { string path = Path.Combine(folder, name); File.WriteAllText(path, text); return path; }

    [Fact]
    public void WriteCopiesEachSourceAndDeletesTargetsWithoutOne() {
        string created = Path.Combine(folder, "new", "a.txt"), longer = Make("b.txt", "old and longer"), deleted = Make("c.txt", "old");
        Assert.Equal(0, DirectDuckFileWriter.Write(new[] { created, longer, deleted }, new[] { Make("a.src", "one"), Make("b.src", "two"), null }, 0, new int[0], false, false));
        Assert.Equal("one", File.ReadAllText(created)); Assert.Equal("two", File.ReadAllText(longer)); Assert.False(File.Exists(deleted));
        foreach (string line in new[] { "INSTALL_FILES_WRITTEN", "phase=ACQUIRE", "phase=COPY", "phase=FLUSH" }) Assert.Contains(line, Report());
    }

    [Fact]
    public void WriteFailsWhenTheTargetFolderCannotBeMade() {
        Assert.Equal(20, DirectDuckFileWriter.Write(new[] { Path.Combine(Make("file", ""), "sub", "a.txt") }, new[] { Make("a.src", "one") }, 0, new int[0], false, false));
        Assert.Contains("INSTALL_WRITE_FAILED", Report());
    }

    [Fact]
    public void PreviewPassesFreeTargetsAndStopsAtUnwritableOnes() {
        Assert.Equal(0, DirectDuckFileWriter.Preview(new[] { Make("a.txt", "old"), Path.Combine(folder, "missing") }, new[] { "a.src", null }));
        Assert.Contains("OCCUPANCY_NONE", Report());
        Assert.Equal(20, DirectDuckFileWriter.Preview(new[] { "/sys/kernel/notes" }, new[] { "a.src" }));
        Assert.Contains("FILE_NOT_WRITABLE: /sys/kernel/notes", Report());
    }

    [Fact]
    public void ProtectedAncestorsHoldTheInstallerAndTheCallersChain() {
        int self = Environment.ProcessId, parent = int.Parse(File.ReadAllText("/proc/self/stat").Split(')')[1].Split(' ')[2]);
        int[] ids = DirectDuckFileWriter.ProtectedAncestors(self, 4242);
        Assert.Contains(4242, ids); Assert.Contains(self, ids); Assert.Contains(parent, ids);
        Assert.Equal("PROCESS_TREE_INVALID", Assert.Throws<IOException>(() => DirectDuckFileWriter.ProtectedAncestors(self + 1, 4242)).Message);
        Assert.Equal("PROCESS_TREE_INVALID", Assert.Throws<IOException>(() => DirectDuckFileWriter.ProtectedAncestors(self, 0)).Message);
    }

    [Fact]
    public void RecordPhaseLogsTheFourPhasesOnly() {
        foreach (string phase in new[] { "PREPARE", "ACQUIRE", "COPY", "FLUSH", "OTHER" }) DirectDuckFileWriter.RecordPhase(phase, 7);
        Assert.Equal(new[] { "PREPARE", "ACQUIRE", "COPY", "FLUSH" }, Array.ConvertAll(File.ReadAllLines(DirectDuckFileWriter.ReportFile), line => line.Split('=', ';')[1]));
    }
}
