/*
 * Parses the helper's command line and hands the first argument to DirectDuckFileWriter's preview,
 * inspect or write. A flag takes its value from the argument after it. Every other argument
 * becomes a target, split at its first '=' into a target path and an optional source. For write,
 * the installer id and the protected ancestor ids are resolved first, then the PREPARE phase is
 * logged, and only then are the files written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

// The installer's helper process, in its shortest form: example preview|inspect|write TARGET[=SOURCE]...
public static class Program {
    public static int Main(string[] args) {
        Stopwatch started = Stopwatch.StartNew();
        // files and sources stay parallel: "a.txt=b.src" adds a.txt and b.src, while a bare
        // "c.txt" adds c.txt and null.
        List<string> files = new List<string>(), sources = new List<string>(); int installer = 0, clients = 0; bool closeClient = false, closeCamera = false;
        // Starts at 1 because args[0] is the command.
        for (int i = 1; i < args.Length; i++) {
            if (args[i] == "--report") DirectDuckFileWriter.ReportFile = args[++i];
            else if (args[i] == "--installer") installer = int.Parse(args[++i]);
            else if (args[i] == "--clients") clients = int.Parse(args[++i]);
            else if (args[i] == "--close-client") closeClient = true;
            else if (args[i] == "--close-camera") closeCamera = true;
            else { int split = args[i].IndexOf('='); files.Add(split < 0 ? args[i] : args[i].Substring(0, split)); sources.Add(split < 0 ? null : args[i].Substring(split + 1)); }
        }
        switch (args.Length == 0 ? "" : args[0]) {
            case "preview": return DirectDuckFileWriter.Preview(files.ToArray(), sources.ToArray());
            case "inspect": DirectDuckFileWriter.Inspect(files.ToArray()); return 0;
            case "write":
                DirectDuckFileWriter.InstallerProcessId = installer; int[] protectedIds;
                // If the ancestors can't be resolved, the message is printed and the helper exits
                // with 20 before any file is touched.
                try { protectedIds = DirectDuckFileWriter.ProtectedAncestors(Environment.ProcessId, installer); } catch (Exception error) { Console.WriteLine(error.Message); return 20; }
                // PREPARE covers the time from process start through parsing and the ancestor
                // lookup.
                DirectDuckFileWriter.RecordPhase("PREPARE", started.ElapsedMilliseconds);
                return DirectDuckFileWriter.Write(files.ToArray(), sources.ToArray(), clients, protectedIds, closeClient, closeCamera);
            default: Console.Error.WriteLine("usage: example preview|inspect|write TARGET[=SOURCE]... [--report FILE] [--installer PID] [--clients N] [--close-client] [--close-camera]"); return 2;
        }
    }
}
