/*
 * Tests DirectDuckFileWriter on Linux with real files and real holder processes, found through
 * /proc and started with sh. xUnit builds a new instance per test, so each test gets a fresh
 * temporary folder and report file. Dispose kills every process that Hold started and deletes the
 * folder. Hold starts a command with the target as its standard input and waits until /proc shows
 * that descriptor, so the writer sees a genuine holder. The tests check exit codes and report
 * lines: 0 on success, 10 when holders block the write, 11 when preview finds holders, and 20 on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The library is static, so its tests run one at a time. Run them with stubs/run (README).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DirectDuckFileWriterTests : IDisposable {
    readonly string folder = Directory.CreateTempSubdirectory("duck").FullName;
    /// <summary>
    /// The static state is reset for each test so that an installer id or report path from an
    /// earlier test cannot leak in.
    /// </summary>
    public DirectDuckFileWriterTests() { DirectDuckFileWriter.ReportFile = Path.Combine(folder, "report.log"); DirectDuckFileWriter.InstallerProcessId = 0; }
    readonly List<Process> holders = new List<Process>();
    public void Dispose() { foreach (Process holder in holders) holder.Kill(); Directory.Delete(folder, true); }
    string Report() { return File.ReadAllText(DirectDuckFileWriter.ReportFile); }
    string Make(string name, string text) { string path = Path.Combine(folder, name); File.WriteAllText(path, text); return path; }
    // Starts `command` with file as its standard input and waits until it holds the file.
    Process Hold(string file, string command = "sleep 60") {
        // exec replaces the shell, so the holder's PID and name belong to the command itself. The
        // file is passed as $0, and the quotes keep paths with spaces whole.
        Process holder = Process.Start("sh", new[] { "-c", "exec " + command + " < \"$0\"", file }); holders.Add(holder);
        // Waits up to 5000 ms for one of the holder's fd links to point at the file, and fails
        // otherwise, so a slow start can't pass for a free file.
        Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles("/proc/" + holder.Id + "/fd").Any(fd => new FileInfo(fd).LinkTarget == file), 5000));
        return holder;
    }

    [Fact]
    public void WriteCopiesEachSourceAndDeletesTargetsWithoutOne() {
        // created's folder does not exist yet. longer holds more text than its source, so a
        // leftover tail would show. deleted has a null source.
        string created = Path.Combine(folder, "new", "a.txt"), longer = Make("b.txt", "old and longer"), deleted = Make("c.txt", "old");
        Assert.Equal(0, DirectDuckFileWriter.Write(new[] { created, longer, deleted }, new[] { Make("a.src", "one"), Make("b.src", "two"), null }, 0, new int[0], false, false));
        Assert.Equal("one", File.ReadAllText(created)); Assert.Equal("two", File.ReadAllText(longer)); Assert.False(File.Exists(deleted));
        foreach (string line in new[] { "INSTALL_FILES_WRITTEN", "phase=ACQUIRE", "phase=COPY", "phase=FLUSH" }) Assert.Contains(line, Report());
    }

    [Fact]
    public void WriteFailsWhenTheTargetFolderCannotBeMade() {
        // The target's parent path runs through a regular file, so its folder can't be made.
        Assert.Equal(20, DirectDuckFileWriter.Write(new[] { Path.Combine(Make("file", ""), "sub", "a.txt") }, new[] { Make("a.src", "one") }, 0, new int[0], false, false));
        Assert.Contains("INSTALL_WRITE_FAILED", Report());
    }

    [Fact]
    public void PreviewPassesFreeTargetsAndStopsAtUnwritableOnes() {
        // A missing target with a null source is expected to pass alongside a free existing one.
        Assert.Equal(0, DirectDuckFileWriter.Preview(new[] { Make("a.txt", "old"), Path.Combine(folder, "missing") }, new[] { "a.src", null }));
        Assert.Contains("OCCUPANCY_NONE", Report());
        // The test expects this sysfs file to be unwritable, which gives 20 and a
        // FILE_NOT_WRITABLE line.
        Assert.Equal(20, DirectDuckFileWriter.Preview(new[] { "/sys/kernel/notes" }, new[] { "a.src" }));
        Assert.Contains("FILE_NOT_WRITABLE: /sys/kernel/notes", Report());
    }

    [Fact]
    public void ProtectedAncestorsHoldTheInstallerAndTheCallersChain() {
        // Splitting after ')' skips the command name, leaving " S ppid ...". Index 2 of the space
        // split is therefore the parent id.
        int self = Environment.ProcessId, parent = int.Parse(File.ReadAllText("/proc/self/stat").Split(')')[1].Split(' ')[2]);
        int[] ids = DirectDuckFileWriter.ProtectedAncestors(self, 4242);
        Assert.Contains(4242, ids); Assert.Contains(self, ids); Assert.Contains(parent, ids);
        // Both a self id that is not this process and an installer id of 0 are expected to be
        // rejected as an invalid tree.
        Assert.Equal("PROCESS_TREE_INVALID", Assert.Throws<IOException>(() => DirectDuckFileWriter.ProtectedAncestors(self + 1, 4242)).Message);
        Assert.Equal("PROCESS_TREE_INVALID", Assert.Throws<IOException>(() => DirectDuckFileWriter.ProtectedAncestors(self, 0)).Message);
    }

    [Fact]
    public void RecordPhaseLogsTheFourPhasesOnly() {
        foreach (string phase in new[] { "PREPARE", "ACQUIRE", "COPY", "FLUSH", "OTHER" }) DirectDuckFileWriter.RecordPhase(phase, 7);
        // Each name sits between '=' and ';'. Only the four known phases are expected, in call
        // order, so OTHER must write nothing.
        Assert.Equal(new[] { "PREPARE", "ACQUIRE", "COPY", "FLUSH" }, Array.ConvertAll(File.ReadAllLines(DirectDuckFileWriter.ReportFile), line => line.Split('=', ';')[1]));
    }

    [Fact]
    public void PreviewNamesTheHoldersOfHeldTargets() {
        string target = Make("a.txt", "old"); Process holder = Hold(target);
        // A held target gives 11. The name is sleep, not sh, because of the exec in Hold.
        Assert.Equal(11, DirectDuckFileWriter.Preview(new[] { target }, new[] { "a.src" }));
        Assert.Equal("sleep", DirectDuckFileWriter.PreviewNames);
        Assert.Contains("HOLDER_PREVIEW: " + target + ": sleep (PID " + holder.Id + ")", Report());
    }

    [Fact]
    public void InspectListsEachHolderOrNone() {
        string held = Make("a.txt", "old"), free = Make("b.txt", "old"); Process holder = Hold(held);
        DirectDuckFileWriter.Inspect(new[] { held, free });
        // started and session vary between runs, so only their digits are matched. status=1 and
        // rebootReasons=0 are expected literally.
        Assert.Matches(Regex.Escape("HOLDER_INSPECT: " + held + ": sleep (PID " + holder.Id + "); started=") + @"\d+; status=1; session=\d+; rebootReasons=0", Report());
        Assert.Contains("HOLDER_INSPECT: " + free + ": none; rebootReasons=0", Report());
    }

    [Fact]
    public void WriteWithoutConsentForTheHeldGroupTouchesNothing() {
        string client = Make("a.txt", "old"), camera = Make("b.txt", "old"); Process holder = Hold(camera);
        // Only closeClient is consented while camera is held, so the whole write is expected to
        // stop: 10, the holder alive and camera unchanged.
        Assert.Equal(10, DirectDuckFileWriter.Write(new[] { client, camera }, new[] { Make("a.src", "new"), Make("b.src", "new") }, 1, new int[0], true, false));
        Assert.Contains("CLOSE_CONSENT_REQUIRED", Report()); Assert.False(holder.HasExited); Assert.Equal("old", File.ReadAllText(camera));
    }

    [Fact]
    public void WriteWithConsentClosesTheHolderAndWrites() {
        string target = Make("a.txt", "old"); Process holder = Hold(target);
        Assert.Equal(0, DirectDuckFileWriter.Write(new[] { target }, new[] { Make("a.src", "new") }, 1, new int[0], true, false));
        // With consent the holder is expected to be shut down, reported as result=0, before the
        // new text lands.
        Assert.Contains("RM_SHUTDOWN: result=0", Report()); Assert.True(holder.HasExited); Assert.Equal("new", File.ReadAllText(target));
    }

    [Fact]
    public void WriteNeverClosesTheInstallerChainOrAnotherSession() {
        // setsid starts the second holder in a new session, while the first holder's id is given
        // as the installer, so each one trips a different block.
        string installers = Make("a.txt", "old"), others = Make("b.txt", "old"); Process installer = Hold(installers), other = Hold(others, "setsid sleep 60");
        int[] protectedIds = DirectDuckFileWriter.ProtectedAncestors(Environment.ProcessId, installer.Id);
        // Both consents are given, so the 10 can only come from those two protections.
        Assert.Equal(10, DirectDuckFileWriter.Write(new[] { installers, others }, new[] { Make("a.src", "new"), Make("b.src", "new") }, 2, protectedIds, true, true));
        string report = Report();
        Assert.Contains("BLOCKED: sleep (PID " + installer.Id + "): installer chain or Windows protected process", report);
        Assert.Contains("BLOCKED: sleep (PID " + other.Id + "): another Windows session", report);
        // The installer-chain holder is expected as HOLDER_FINAL, and the other-session one as
        // FILE_IN_USE.
        foreach (string line in new[] { "HOLDER_FINAL: " + installers, "FILE_IN_USE: " + others, "still using target after automatic release" }) Assert.Contains(line, report);
        Assert.False(installer.HasExited); Assert.False(other.HasExited);
    }

    [Fact]
    public void WriteStopsAHoldingServiceThroughTheServiceManager() {
        // A pid file named after the holder presents it as service duck<PID>. The finally removes
        // it even when the assertion fails.
        string target = Make("a.txt", "old"); Process holder = Hold(target); string pidfile = "/run/duck" + holder.Id + ".pid";
        File.WriteAllText(pidfile, holder.Id + "\n");
        try { Assert.Equal(0, DirectDuckFileWriter.Write(new[] { target }, new[] { Make("a.src", "new") }, 1, new int[0], true, false)); } finally { File.Delete(pidfile); }
        Assert.Contains("RELEASE: sleep (PID " + holder.Id + ", service duck" + holder.Id + "): service stopped", Report()); Assert.Equal("new", File.ReadAllText(target));
    }

    [Fact]
    public void WriteMovesTheInstallersProgressBar() {
        Process installer = Process.Start("sleep", "60"); holders.Add(installer);
        // Runs the built helper as a separate process so that --installer and --report go through
        // Main.
        Process helper = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "write", Path.Combine(folder, "a.txt") + "=" + Make("a.src", "new"), "--installer", installer.Id.ToString(), "--report", DirectDuckFileWriter.ReportFile }) { RedirectStandardError = true, RedirectStandardOutput = true });
        // Stderr is read to the end before WaitForExit so that a full stderr pipe can't stall the
        // child.
        string[] bar = helper.StandardError.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(line => line.StartsWith("progress bar of PID " + installer.Id + ": ")).ToArray();
        helper.WaitForExit();
        Assert.Equal(0, helper.ExitCode); Assert.Contains("phase=PREPARE", Report());
        // The first progress line is expected to set the range 0-100 and the last to reach 100%,
        // with at least one step in between.
        Assert.EndsWith("range 0-100", bar[0]); Assert.EndsWith(": 100%", bar[bar.Length - 1]); Assert.True(bar.Length > 2);
    }
}
