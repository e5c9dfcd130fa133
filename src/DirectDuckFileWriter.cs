/*
 * Overwrites or deletes a set of target files for an installer, first freeing any target that
 * another process holds open. Write opens every target with a write handle that lets others only
 * read. When a handle is refused because the file is in use, Release uses the Restart Manager
 * (through Holders and List) to find the holders, stops their services or shuts them down, and as
 * a last step kills them. Every process start time is rechecked first, so a reused process ID is
 * never acted on, and Protected and ProtectedAncestors decide which processes are never touched.
 * Once all handles are held, sources are copied in 1 MiB chunks while a progress bar in the
 * installer's window is updated. Preview runs the same open probe without releasing anything, and
 * Log sends every event to the console and an optional report file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Threading;

public static class DirectDuckFileWriter {
    /// <summary>
    /// Mirrors the entry read by Process32FirstW and Process32NextW; Size must hold the marshaled
    /// size of the struct before the first call, which ParentId and ProtectedAncestors set with
    /// Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry {
        public uint Size, Usage, Id;
        public IntPtr Heap;
        public uint Module, Threads, Parent;
        public int Priority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Executable;
    }

    /// <summary>
    /// Identifies a process by ID together with its creation time, so a later process that reuses
    /// the same ID compares as different in Same and in the start-time checks.
    /// </summary>
    private struct UniqueProcess { public int Id; public System.Runtime.InteropServices.ComTypes.FILETIME Started; }
    /// <summary>
    /// Receives one Restart Manager entry per process holding a registered file; Type, Session and
    /// Service drive the decisions in Protected and Release, while Status is only logged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Service;
        public int Type;
        public uint Status;
        public uint Session;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }
    [DllImport("user32.dll", EntryPoint="EnumWindows")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
    [DllImport("user32.dll", EntryPoint="EnumChildWindows")] private static extern bool EnumChildWindows(IntPtr parent, WindowVisitor visitor, IntPtr parameter);
    [DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll", EntryPoint="GetClassNameW", CharSet=CharSet.Unicode)] private static extern int GetClassNameW(IntPtr window, StringBuilder name, int count);
    [DllImport("user32.dll", EntryPoint="SendMessageTimeoutW", SetLastError=true)] private static extern IntPtr SendMessageTimeoutW(IntPtr window, uint message, IntPtr first, IntPtr second, uint flags, uint timeout, out IntPtr result);
    [DllImport("rstrtmgr.dll", EntryPoint="RmStartSession", CharSet=CharSet.Unicode)] private static extern int RmStartSession(out uint session, int flags, StringBuilder key);
    [DllImport("rstrtmgr.dll", EntryPoint="RmRegisterResources", CharSet=CharSet.Unicode)] private static extern int RmRegisterResources(uint session, uint count, string[] files, uint applications, UniqueProcess[] processes, uint services, string[] names);
    [DllImport("rstrtmgr.dll", EntryPoint="RmGetList")] private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] ProcessInfo[] list, ref uint reasons);
    [DllImport("rstrtmgr.dll", EntryPoint="RmShutdown")] private static extern int RmShutdown(uint session, uint flags, IntPtr callback);
    [DllImport("rstrtmgr.dll", EntryPoint="RmEndSession")] private static extern int RmEndSession(uint session);
    [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)] private static extern SafeFileHandle CreateFileW(string file, uint access, uint sharing, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", EntryPoint="IsProcessCritical", SetLastError=true)] private static extern bool IsProcessCritical(IntPtr process, out bool critical);
    [DllImport("kernel32.dll", EntryPoint="GetProcessTimes", SetLastError=true)] private static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint="SetFileInformationByHandle", SetLastError=true)] private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref int data, uint size);
    [DllImport("kernel32.dll", EntryPoint="CreateToolhelp32Snapshot", SetLastError=true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", EntryPoint="Process32FirstW", CharSet=CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", EntryPoint="Process32NextW", CharSet=CharSet.Unicode)] private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", EntryPoint="CloseHandle")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", EntryPoint="OpenSCManager", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", EntryPoint="OpenService", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    /// <summary>
    /// Nine 4-byte fields, 36 bytes in all, which is the size passed to QueryServiceStatusEx; Pid
    /// is compared with the Restart Manager process ID before a stop is sent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ServiceStatus { public uint Type, State, Controls, Exit, SpecificExit, Checkpoint, WaitHint, Pid, Flags; }
    [DllImport("advapi32.dll", EntryPoint="QueryServiceStatusEx", SetLastError=true)] private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatus status, int size, out int needed);
    [DllImport("advapi32.dll", EntryPoint="ControlService", SetLastError=true)] private static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", EntryPoint="CloseServiceHandle")] private static extern bool CloseServiceHandle(IntPtr handle);
    private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
    /// <summary>
    /// ID of the installer process whose window shows copy progress; at zero or below FindProgress
    /// returns no window.
    /// </summary>
    public static int InstallerProcessId = 0;
    /// <summary>
    /// Optional path to which every Log message is appended as UTF-8; null or empty turns off the
    /// file copy of the log.
    /// </summary>
    public static string ReportFile;
    /// <summary>
    /// Set only while Preview runs, so that its console output is just the final name list;
    /// report-file logging continues.
    /// </summary>
    private static bool QuietConsole = false;

    /// <summary>
    /// Searches every top-level window owned by the installer process for a child window of the
    /// standard progress bar class and returns the first one found, or IntPtr.Zero. Returning false
    /// from the inner callback ends the child search, and the outer callback returns false once
    /// progress is set, so the top-level enumeration stops too.
    /// </summary>
    private static IntPtr FindProgress() {
        IntPtr progress = IntPtr.Zero; if (InstallerProcessId <= 0) return progress;
        EnumWindows(delegate(IntPtr top, IntPtr unused) {
            uint process; GetWindowThreadProcessId(top, out process);
            if (process != (uint)InstallerProcessId) return true;
            EnumChildWindows(top, (child, ignored) => { StringBuilder name=new StringBuilder(64); GetClassNameW(child,name,64); if(name.ToString()=="msctls_progress32"){progress=child;return false;} return true; }, IntPtr.Zero);
            return progress == IntPtr.Zero;
        }, IntPtr.Zero);
        return progress;
    }
    /// <summary>
    /// Rechecks that the window still belongs to the installer before sending. The first message
    /// passes 100 and the second passes the percent, so callers give values from 0 to 100. Each
    /// send waits at most 50 ms so an unresponsive window cannot stall copying, and any exception
    /// is swallowed.
    /// </summary>
    private static void ShowProgress(IntPtr window, int percent) { try { uint process; GetWindowThreadProcessId(window, out process); if (process == (uint)InstallerProcessId) { IntPtr result; SendMessageTimeoutW(window, 0x406, IntPtr.Zero, new IntPtr(100), 2, 50, out result); SendMessageTimeoutW(window, 0x402, new IntPtr(percent), IntPtr.Zero, 2, 50, out result); } } catch { } }
    /// <summary>
    /// Only the four named phases are logged; any other name is dropped without error, so a
    /// misspelled phase produces no line.
    /// </summary>
    public static void RecordPhase(string phase, long elapsed) { if (phase != "PREPARE" && phase != "ACQUIRE" && phase != "COPY" && phase != "FLUSH") return; Log("INSTALL_PHASE_COMPLETE: phase=" + phase + "; elapsedMs=" + elapsed); }
    /// <summary>
    /// Stops the service named in a Restart Manager entry and waits for it, returning true once the
    /// service reports state 1, the value this method treats as stopped. It returns true at once if
    /// the service is already in that state. It throws if the service's current process ID differs
    /// from the recorded one, if the stop request fails, or if the service is still running after
    /// 10 seconds of 100 ms polls. The host process is never killed here.
    /// </summary>
    private static bool StopService(ProcessInfo holder) {
        IntPtr manager = OpenSCManager(null, null, 1);
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            IntPtr service = OpenService(manager, holder.Service, 0x24);
            if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                ServiceStatus status; int needed; if (!QueryServiceStatusEx(service, 0, out status, 36, out needed)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (status.State == 1) return true;
                // The recorded holder no longer hosts this service, so the stop is refused rather
                // than affecting a process that Protected did not check.
                if (status.Pid != holder.Process.Id) throw new IOException("service process identity changed");
                if (!ControlService(service, 1, out status)) throw new Win32Exception(Marshal.GetLastWin32Error());
                Stopwatch wait = Stopwatch.StartNew();
                do {
                    if (!QueryServiceStatusEx(service, 0, out status, 36, out needed)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (status.State == 1) { Log("RELEASE: " + Label(holder) + ": service stopped"); return true; }
                    Thread.Sleep(100);
                } while (wait.ElapsedMilliseconds < 10000);
                throw new IOException("service did not stop; its host was preserved to protect other services");
            } finally { CloseServiceHandle(service); }
        } finally { CloseServiceHandle(manager); }
    }
    /// <summary>
    /// Joins the two FILETIME halves into one 100-ns tick count. The low half is cast to uint
    /// first, so a negative int such as -1 becomes 0xFFFFFFFF instead of sign-extending over the
    /// high half; for example, high 1 and low -1 give 0x1FFFFFFFF.
    /// </summary>
    private static long Started(UniqueProcess p) { return ((long)p.Started.dwHighDateTime << 32) | (uint)p.Started.dwLowDateTime; }
    private static void Check(int error) { if (error != 0) throw new Win32Exception(error); }
    /// <summary>
    /// Reads the session's holder list, growing the array when the native call returns 234 with a
    /// larger needed count. Example: the first call with an empty array returns 234 and needed 3,
    /// the array becomes three entries, and the next call succeeds; the result is trimmed to the
    /// returned count. A needed count above 4096, any other error, or eight attempts without
    /// success ends in an exception.
    /// </summary>
    private static ProcessInfo[] List(uint session, out uint reasons) {
        uint needed = 0, count = 0; reasons = 0;
        ProcessInfo[] list = new ProcessInfo[0];
        for (int attempt=0; attempt<8; attempt++) {
            int result = RmGetList(session, out needed, ref count, list, ref reasons);
            if (result == 0) { Array.Resize(ref list,(int)count); return list; }
            if (result != 234 || needed > 4096) throw new Win32Exception(result);
            count=needed; list=new ProcessInfo[count];
        }
        throw new IOException("Occupant list kept changing");
    }
    /// <summary>
    /// Opens a throwaway Restart Manager session, registers the files and returns the processes
    /// currently holding any of them. The session is ended even when registration or listing
    /// throws, and reasons receives the reboot-reason flags reported with the list.
    /// </summary>
    private static ProcessInfo[] Holders(string[] files, out uint reasons) {
        uint session; Check(RmStartSession(out session, 0, new StringBuilder(33)));
        try { Check(RmRegisterResources(session,(uint)files.Length,files,0,null,0,null)); return List(session,out reasons); }
        finally { RmEndSession(session); }
    }
    private static ProcessInfo[] Holders(string[] files) { uint ignored; return Holders(files,out ignored); }
    /// <summary>
    /// Builds a log label such as name (PID 1234, service X). When Restart Manager gives no name,
    /// the running process's name is used, or "exited application" when that lookup fails.
    /// </summary>
    private static string Label(ProcessInfo p) { string name=p.Name; if (string.IsNullOrWhiteSpace(name)) { try { using(Process found=Process.GetProcessById(p.Process.Id)){ name=found.ProcessName; } } catch { name="exited application"; } } return name+" (PID "+p.Process.Id+(string.IsNullOrEmpty(p.Service)?"":", service "+p.Service)+")"; }
    /// <summary>
    /// Two entries describe the same process only when both ID and creation time match, which keeps
    /// a recycled ID from matching an old entry.
    /// </summary>
    private static bool Same(ProcessInfo a, ProcessInfo b) { return a.Process.Id==b.Process.Id && Started(a.Process)==Started(b.Process); }
    /// <summary>
    /// Looks up a process's parent ID in a fresh process snapshot. It returns 0 when the snapshot
    /// fails or the ID is absent, and the callers' chain walks stop on 0. The snapshot handle is
    /// closed in every case.
    /// </summary>
    private static int ParentId(int id) {
        IntPtr snapshot=CreateToolhelp32Snapshot(0x00000002,0);
        if (snapshot==new IntPtr(-1)) return 0;
        try { ProcessEntry e=new ProcessEntry(); e.Size=(uint)Marshal.SizeOf(typeof(ProcessEntry));
            if (Process32FirstW(snapshot,ref e)) { do { if((int)e.Id==id) return (int)e.Parent; } while(Process32NextW(snapshot,ref e)); }
            return 0; } finally { CloseHandle(snapshot); }
    }
    /// <summary>
    /// Returns the IDs that must never be released: the installer ID plus the calling helper and
    /// each ancestor reachable through snapshot parent links. helperId must be the current process
    /// and installerId must be positive, or PROCESS_TREE_INVALID is thrown. Example: helper 500
    /// with parent 300, whose parent 4 has parent 0, gives {installer, 500, 300, 4}. The walk stops
    /// at ID 0, at an ID missing from the snapshot (after adding it), at a repeated ID, or after 64
    /// steps.
    /// </summary>
    public static int[] ProtectedAncestors(int helperId, int installerId) {
        if (helperId!=Process.GetCurrentProcess().Id || installerId<1) throw new IOException("PROCESS_TREE_INVALID");
        IntPtr snapshot=CreateToolhelp32Snapshot(0x00000002,0);
        if (snapshot==new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        Dictionary<int,int> parents=new Dictionary<int,int>();
        try { ProcessEntry e=new ProcessEntry(); e.Size=(uint)Marshal.SizeOf(typeof(ProcessEntry));
            if (!Process32FirstW(snapshot,ref e)) throw new IOException("PROCESS_TREE_UNAVAILABLE");
            do { parents[(int)e.Id]=(int)e.Parent; } while(Process32NextW(snapshot,ref e)); }
        finally { CloseHandle(snapshot); }
        // Without the helper's own entry the walk has no known parent to start from, so the call
        // fails rather than returning only the installer ID.
        if (!parents.ContainsKey(helperId)) throw new IOException("PROCESS_TREE_INCOMPLETE");
        HashSet<int> protectedIds=new HashSet<int>(); protectedIds.Add(installerId);
        HashSet<int> seen=new HashSet<int>(); int current=helperId;
        for (int steps=0; current>0 && steps<64; steps++) {
            // A cycle in the parent links ends the walk here instead of looping until the step
            // limit.
            if (!seen.Add(current)) break;
            protectedIds.Add(current);
            int parent; if (!parents.TryGetValue(current,out parent)) break;
            current=parent;
        }
        int[] result=new int[protectedIds.Count]; protectedIds.CopyTo(result); return result;
    }

    /// <summary>
    /// Inverse of Started: splits a 64-bit creation time back into the low and high FILETIME halves
    /// so the result can be registered with Restart Manager.
    /// </summary>
    private static UniqueProcess Identity(int id, long started) {
        return new UniqueProcess { Id=id, Started = new System.Runtime.InteropServices.ComTypes.FILETIME { dwLowDateTime=(int)(started&0xffffffff), dwHighDateTime=(int)(started>>32) } };
    }

    /// <summary>
    /// Returns the oldest same-executable ancestor of a holder, or null when there is no such
    /// parent, when the holder has restarted since it was listed, or when a lookup fails before any
    /// root is found. Errors are logged as RELATED_ROOT_SKIPPED and never propagate.
    /// </summary>
    private static ProcessInfo? RelatedRoot(ProcessInfo holder, HashSet<int> protectedIds) {
        try {
            using (Process current = Process.GetProcessById(holder.Process.Id)) {
                // A different start time means the ID now belongs to another process, so no
                // ancestor walk is made for it.
                if (current.StartTime.ToFileTimeUtc() != Started(holder.Process)) return null;
                string path = current.MainModule.FileName;
                int id = holder.Process.Id; long started = Started(holder.Process); ProcessInfo? root = null;
                // The walk climbs at most 8 parents and stops at IDs at or below 4,
                // self-parenting, protected IDs, or a parent that started later than its child (a
                // reused parent ID). It also stops at a parent running a different executable, and at one
                // that has exited or can't be read, keeping the root found so far. The
                // root is the oldest ancestor of the same executable, which a launcher might use
                // to restart the holder.
                for (int steps = 0; steps < 8; steps++) {
                    int parentId = ParentId(id);
                    if (parentId <= 4 || parentId == id || protectedIds.Contains(parentId)) break;
                    Process parent = null;
                    // If reading a parent throws after a root was found, the exception filter
                    // keeps that root. With no root yet, the exception leaves the loop and reaches
                    // the outer catch, which logs and returns null. Each parent Process is
                    // disposed in finally either way.
                    try {
                        parent = Process.GetProcessById(parentId);
                        long parentStarted = parent.StartTime.ToFileTimeUtc();
                        if (parentStarted >= started || !string.Equals(parent.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) break;
                        // The candidate is given Type 1, so Protected applies its session check to
                        // it as it does to any non-service holder.
                        ProcessInfo candidate = new ProcessInfo { Process=Identity(parentId,parentStarted), Name=parent.ProcessName, Session=(uint)parent.SessionId, Type=1 };
                        if (Protected(candidate,protectedIds) != null) break;
                        root=candidate; id=parentId; started=parentStarted;
                    } catch (Exception) when (root.HasValue) { break; } finally { if (parent != null) parent.Dispose(); }
                }
                return root;
            }
        } catch (Exception e) { Log("RELATED_ROOT_SKIPPED: "+Label(holder)+": "+e.GetType().Name); return null; }
    }

    /// <summary>
    /// Returns the reason a holder must be left alone, or null when it may be released. It throws
    /// when the process times or critical flag cannot be read, and Process.GetProcessById throws
    /// ArgumentException for an exited process, which Release counts as progress. The checks run
    /// cheapest first: low IDs, protected IDs and types 4 and 1000, then session, then start time
    /// and critical status.
    /// </summary>
    private static string Protected(ProcessInfo holder, HashSet<int> protectedIds) {
        if (holder.Process.Id <= 4 || protectedIds.Contains(holder.Process.Id) || holder.Type == 4 || holder.Type == 1000) return "installer chain or Windows protected process";
        // Type 3 holders skip the session check; every other holder must share this helper's
        // session.
        if (holder.Type != 3 && holder.Session != Process.GetCurrentProcess().SessionId) return "another Windows session";
        using (Process process = Process.GetProcessById(holder.Process.Id)) {
            long created, exited, kernel, user;
            if (!GetProcessTimes(process.Handle, out created, out exited, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // A mismatch with the Restart Manager start time means the ID was reused, so the
            // current occupant is not the listed holder.
            if (created != Started(holder.Process)) return "process identity changed";
            bool critical;
            if (!IsProcessCritical(process.Handle, out critical)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (critical) return "Windows critical process";
        }
        return null;
    }
    /// <summary>
    /// Each destination fails independently and silently, so a closed console or an unwritable
    /// report file never interrupts the install.
    /// </summary>
    private static void Log(string message) {
        try { if (!QuietConsole) Console.WriteLine(message); } catch { }
        try { if (!string.IsNullOrEmpty(ReportFile)) File.AppendAllText(ReportFile, message+Environment.NewLine, Encoding.UTF8); } catch { }
    }
    /// <summary>
    /// Scans each file in its own Restart Manager session, so every log line names one file with
    /// its own reboot reasons. A scan error for one file is logged and the rest continue. When
    /// names is given, each holder's trimmed name is added to it, with a fixed fallback label for
    /// unnamed holders.
    /// </summary>
    private static void LogHolders(string phase, string[] files, ISet<string> names = null) {
        foreach (string file in files) {
            try {
                uint reasons; ProcessInfo[] holders = Holders(new string[]{file}, out reasons);
                if (holders.Length==0) Log(phase+": "+file+": none; rebootReasons="+reasons);
                foreach (ProcessInfo holder in holders) { if (names != null) names.Add(string.IsNullOrWhiteSpace(holder.Name)?"其他应用":holder.Name.Trim()); Log(phase+": "+file+": "+Label(holder)+"; started="+Started(holder.Process)+"; status="+holder.Status+"; session="+holder.Session+"; rebootReasons="+reasons); }
            } catch (Exception e) { Log(phase+": "+file+": scan failed: "+e.GetType().Name+" "+e.Message); }
        }
    }
    /// <summary>
    /// Only logs the holders of each file; nothing is stopped or changed.
    /// </summary>
    public static void Inspect(string[] files) { LogHolders("HOLDER_INSPECT", files, null); }
    /// <summary>
    /// Holds the holder names built by the last Preview call; it is empty when nothing was occupied
    /// or the probe failed.
    /// </summary>
    public static string PreviewNames = "";
    /// <summary>
    /// Probes every existing target with the same access Write will request. It returns 0 when no
    /// target is in use, 11 when some are, and 20 on the first other open error; missing files are
    /// skipped and never count as occupied. For in-use files, holder names are gathered in
    /// case-insensitive sorted order, joined, and printed as the only console output.
    /// </summary>
    public static int Preview(string[] files, string[] sources) {
        PreviewNames = ""; QuietConsole = true;
        try {
            List<string> occupied=new List<string>();
            // Windows codes 32 and 33 are the only errors collected as occupied; a successful
            // probe handle is closed at once, so Preview holds nothing afterwards.
            for (int i=0;i<files.Length;i++){bool delete=string.IsNullOrEmpty(sources[i]); if(File.Exists(files[i])){SafeFileHandle probe=CreateFileW(files[i],unchecked((uint)(0x40000000|(delete?0x00010000:0))),1,IntPtr.Zero,3,0,IntPtr.Zero);if(!probe.IsInvalid){probe.Dispose();}else{int code=Marshal.GetLastWin32Error();probe.Dispose();if(code==32||code==33) occupied.Add(files[i]); else {Log("FILE_NOT_WRITABLE: "+files[i]+": Windows "+code+" "+new Win32Exception(code).Message);return 20;}}}}
            if(occupied.Count==0){Log("OCCUPANCY_NONE");return 0;}
            SortedSet<string> names=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);LogHolders("HOLDER_PREVIEW",occupied.ToArray(),names);
            // At most five names are kept, followed by a fixed marker when more exist. Example:
            // seven distinct names keep the first five in sort order plus the marker; exactly five
            // keep all five with no marker. With no names at all, the fallback label is printed
            // alone.
            List<string> shown=new List<string>();foreach(string name in names){if(shown.Count==5){shown.Add("等应用");break;}shown.Add(name);}
            PreviewNames=string.Join("、",shown.Count==0?new string[]{"其他应用"}:shown.ToArray());try{Console.WriteLine(PreviewNames);}catch{}
            return 11;
        } finally { QuietConsole=false; }
    }
    /// <summary>
    /// Tries once to free the given files and reports whether anything changed: a holder gone, a
    /// service stopped, a Restart Manager shutdown that succeeded, or a forced kill that ended in
    /// time. Services are stopped directly; other holders and their related roots are registered in
    /// one session and shut down. Only when that shutdown does not succeed are related roots and
    /// then the holders themselves killed. Write calls it repeatedly, so one round need not free
    /// everything.
    /// </summary>
    private static bool Release(string[] files, HashSet<int> protectedIds) {
        // An empty initial list counts as success, because the files are already free.
        bool progress = false, rebootMayBeRequired=false; LogHolders("HOLDER_BEFORE", files, null); ProcessInfo[] initial = Holders(files); if (initial.Length==0) return true;
        List<ProcessInfo> requested=new List<ProcessInfo>(); List<ProcessInfo> related=new List<ProcessInfo>();
        uint session; Check(RmStartSession(out session,0,new StringBuilder(33)));
        try {
            foreach(ProcessInfo holder in initial) {
                // ArgumentException is treated as the holder having exited, which counts as
                // progress; any other error blocks only this holder.
                try {
                    string protection=Protected(holder,protectedIds); if(protection!=null){Log("BLOCKED: "+Label(holder)+": "+protection);continue;}
                    // Rechecks that the holder is still listed right before acting; a holder that
                    // has since let go counts as progress and is skipped.
                    bool stillHeld=false; foreach(ProcessInfo current in Holders(files)) if(Same(holder,current)) stillHeld=true;
                    if(!stillHeld){progress=true;continue;}
                    // Type 3 holders are stopped through the service manager instead of being
                    // registered with the session, so no related-root search is made for them.
                    if(holder.Type==3){ if(string.IsNullOrEmpty(holder.Service)) Log("BLOCKED: "+Label(holder)+": service identity unavailable"); else progress=StopService(holder)||progress; continue; }
                    {ProcessInfo? root=RelatedRoot(holder,protectedIds);if(root.HasValue){Check(RmRegisterResources(session,0,null,1,new UniqueProcess[]{root.Value.Process},0,null));Log("RELATED_ROOT_SELECTED: "+Label(root.Value)+" for "+Label(holder));if(!related.Exists(candidate=>Same(candidate,root.Value)))related.Add(root.Value);}}
                    // Each holder is registered after its root, if it has one, and requested
                    // records it for the later kill pass. A root shared by several holders is
                    // registered each time but kept once in related.
                    Check(RmRegisterResources(session,0,null,1,new UniqueProcess[]{holder.Process},0,null)); requested.Add(holder);
                } catch(ArgumentException) { progress=true; } catch(Exception error) { Log("BLOCKED: "+Label(holder)+": "+error.Message); }
            }
            // RmShutdown acts on every process registered in this session. On a zero result,
            // Release returns true right after the session ends and skips both kill passes. On
            // failure, the session's list is logged with each process status.
            if(requested.Count>0){int result=RmShutdown(session,1,IntPtr.Zero);if(result==0){progress=true;rebootMayBeRequired=true;}Log("RM_SHUTDOWN: result="+result+(result==0?"":" "+new Win32Exception(result).Message));
                if(result!=0){try{uint reasons;ProcessInfo[] report=List(session,out reasons);foreach(ProcessInfo item in report)Log("RM_PROCESS_STATUS: "+Label(item)+"; started="+Started(item.Process)+"; status="+item.Status+"; rebootReasons="+reasons);}catch(Exception error){Log("RM_PROCESS_STATUS: scan failed: "+error.GetType().Name+" "+error.Message);}}}
        } finally { RmEndSession(session); }
        if(rebootMayBeRequired) return true;
        // A root is killed only if it is still the related root of some current holder, passes
        // Protected, and still has its recorded creation time. Kill waits up to 3 seconds and
        // counts as progress only if the process exited within that time.
        foreach(ProcessInfo root in related){
            try{bool stillHeld=false;foreach(ProcessInfo current in Holders(files)){ProcessInfo? expected=RelatedRoot(current,protectedIds);if(expected.HasValue && Same(root,expected.Value)){stillHeld=true;break;}}
                if(!stillHeld || Protected(root,protectedIds)!=null) continue;
                using(Process process=Process.GetProcessById(root.Process.Id)){long created,exited,kernel,user;if(GetProcessTimes(process.Handle,out created,out exited,out kernel,out user)&&created==Started(root.Process)){process.Kill();bool exitedCleanly=process.WaitForExit(3000);Log("RELATED_ROOT_FORCE_EXIT: "+Label(root)+"; stopped="+exitedCleanly);progress=exitedCleanly||progress;}}
            } catch(ArgumentException){progress=true;} catch(Exception error){Log("RELATED_ROOT_BLOCKED: "+Label(root)+": "+error.GetType().Name+" "+error.Message);}
        }
        // Kills each requested holder that is still listed with the same start time and that
        // passes Protected again, with the same 3-second wait.
        foreach(ProcessInfo holder in requested){
            try{if(holder.Type==3) continue;
                foreach(ProcessInfo item in Holders(files)){if(!Same(holder,item)||Protected(item,protectedIds)!=null)continue;using(Process process=Process.GetProcessById(item.Process.Id)){long created,exited,kernel,user;if(GetProcessTimes(process.Handle,out created,out exited,out kernel,out user)&&created==Started(item.Process)){process.Kill();bool exitedCleanly=process.WaitForExit(3000);Log("FORCE_EXIT: "+Label(item)+"; stopped="+exitedCleanly);progress=exitedCleanly||progress;}}}
            } catch(ArgumentException) { progress=true; } catch(Exception error) { Log("BLOCKED: "+Label(holder)+": "+error.Message); }
        }
        // Holders are logged again only when nothing changed, recording what stayed stuck.
        if(!progress) LogHolders("HOLDER_AFTER", files, null);
        return progress;
    }
    /// <summary>
    /// Acquires a write handle on every target, then copies each source into its target or deletes
    /// targets whose source is null or empty. It returns 0 on success, 10 when files stay in use or
    /// closing needs consent, and 20 on any other failure. The first clientCount targets use
    /// allowCloseClient and the rest use allowCloseCamera. Handles stay open from acquisition until
    /// the finally block, so other processes can only read the targets in between.
    /// </summary>
    public static int Write(string[] files, string[] sources, int clientCount, int[] protectedIds, bool allowCloseClient, bool allowCloseCamera) {
        // protectedIds is copied into a set for the lookups in Protected and RelatedRoot.
        FileStream[] streams=new FileStream[files.Length]; HashSet<int> protectedSet=new HashSet<int>(protectedIds);
        try {
            Stopwatch timer=Stopwatch.StartNew();
            while(true){
                List<string> occupied=new List<string>(); bool consentRequired=false;
                // Slots already holding a stream are skipped, so a file acquired in an earlier
                // round stays open while the others are retried. A delete target that does not
                // exist needs no handle.
                for(int i=0;i<files.Length;i++){ if(streams[i]!=null)continue; bool delete=string.IsNullOrEmpty(sources[i]);
                    if(delete && !File.Exists(files[i]))continue; Directory.CreateDirectory(Path.GetDirectoryName(files[i]));
                    // Deletes open only an existing file, with the extra access bit. Writes use
                    // disposition 4, so a missing target is created. Both share read access only.
                    SafeFileHandle handle=CreateFileW(files[i],unchecked((uint)(0x40000000|(delete?0x00010000:0))),1,IntPtr.Zero,delete?3U:4U,0,IntPtr.Zero);
                    // On codes 32 or 33 the file is recorded as occupied, and consentRequired is
                    // set when its group's flag is false. The round still tries every remaining
                    // slot before acting on these results.
                    if(handle.IsInvalid){ int error=Marshal.GetLastWin32Error();handle.Dispose(); if(error==32||error==33){occupied.Add(files[i]);if(i<clientCount?allowCloseClient:allowCloseCamera)continue;consentRequired=true;continue;}
                        Log("FILE_NOT_WRITABLE: "+files[i]+": Windows "+error+" "+new Win32Exception(error).Message);return 20; }
                    streams[i]=new FileStream(handle,FileAccess.Write);
                }
                if(occupied.Count==0)break;
                Log("WRITE_BLOCKED: elapsedMs="+timer.ElapsedMilliseconds+"; fileCount="+occupied.Count);
                // Consent is checked before any release, so nothing is closed unless every
                // occupied file's group allowed it.
                if(consentRequired){Log("CLOSE_CONSENT_REQUIRED");return 10;}
                // After 45 seconds the remaining holders are logged and 10 is returned without
                // another release attempt. The check runs after each open round, so the limit can
                // be passed by up to one Release call and its sleep.
                if(timer.ElapsedMilliseconds>45000){
                    LogHolders("HOLDER_FINAL", occupied.ToArray(), null);
                    foreach(string name in occupied)Log("FILE_IN_USE: "+name);
                    foreach(ProcessInfo holder in Holders(occupied.ToArray()))Log("BLOCKED: "+Label(holder)+": still using target after automatic release");
                    return 10;
                }
                // A round with no progress waits 500 ms before retrying, so holders are not polled
                // in a tight loop; a productive round retries at once.
                if(!Release(occupied.ToArray(),protectedSet)){Log("RELEASE_NO_PROGRESS: elapsedMs="+timer.ElapsedMilliseconds);Thread.Sleep(500);}
            }
            Log("INSTALL_WRITE_HANDLES_ACQUIRED"); RecordPhase("ACQUIRE",timer.ElapsedMilliseconds);
            // Only entries with a source count toward the total. Example: sources of 300 and 700
            // bytes plus one delete entry give 1000.
            long totalBytes=0,copiedBytes=0,flushMs=0; foreach(string source in sources)if(!string.IsNullOrEmpty(source))totalBytes+=new FileInfo(source).Length;
            // A failure to find the progress window is ignored and leaves IntPtr.Zero. shown
            // starts at -1, so the first computed percent always differs from it.
            IntPtr progress=IntPtr.Zero; try{progress=FindProgress();}catch{} Stopwatch copyTimer=Stopwatch.StartNew(); Stopwatch uiTimer=Stopwatch.StartNew(); byte[] buffer=new byte[1048576]; int shown=-1; ShowProgress(progress,0); Log("INSTALL_COPY_STARTED: totalBytes="+totalBytes);
            // For delete entries, the held handle gets information class 4 set to 1, which removes
            // the file when the finally block closes it. Copy targets are truncated, because an
            // existing file is opened without truncation, then filled in 1 MiB chunks. Percent is
            // capped at 99 and redrawn only when it changed and 50 ms have passed; for example,
            // 150 of 200 MB gives 75. Flush(true) forces each file to disk, and its time is added
            // up separately.
            for(int i=0;i<files.Length;i++){if(string.IsNullOrEmpty(sources[i])){if(streams[i]!=null){int marked=1;if(!SetFileInformationByHandle(streams[i].SafeFileHandle,4,ref marked,4))throw new Win32Exception(Marshal.GetLastWin32Error());}continue;}using(FileStream input=File.OpenRead(sources[i])){streams[i].SetLength(0);int read;while((read=input.Read(buffer,0,buffer.Length))>0){streams[i].Write(buffer,0,read);copiedBytes+=read;int percent=totalBytes==0?0:(int)Math.Min(99,copiedBytes*100/totalBytes);if(percent!=shown&&uiTimer.ElapsedMilliseconds>=50){ShowProgress(progress,percent);shown=percent;uiTimer.Restart();}}Stopwatch flushTimer=Stopwatch.StartNew();streams[i].Flush(true);flushMs+=flushTimer.ElapsedMilliseconds;}}
            // COPY subtracts the accumulated flush time, so the two phases do not overlap.
            RecordPhase("COPY",copyTimer.ElapsedMilliseconds-flushMs); RecordPhase("FLUSH",flushMs);
            Log("INSTALL_COPY_COMPLETE: copiedBytes="+copiedBytes+"; totalBytes="+totalBytes);
            // 100 is shown only here, after every file has been flushed.
            ShowProgress(progress,100);Log("INSTALL_FILES_WRITTEN");return 0;
        } catch(Exception error) { Log("INSTALL_WRITE_FAILED: "+error.Message); return 20; }
        finally { foreach(FileStream stream in streams)if(stream!=null)stream.Dispose(); }
    }
}
