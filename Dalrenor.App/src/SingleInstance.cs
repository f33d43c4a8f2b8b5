using System.Runtime.InteropServices;
using Dalrenor.Core.Generation;
using Dalrenor.Environments;

namespace Dalrenor.App;

/// <summary>Per-environment ownership via a named mutex held for the process lifetime: it is both the lock and the dies-with-the-process release.
/// Another launch signals an environment-scoped event, and the owner's listener runs the activation callback. The names are environment-distinct
/// so a dev and a release build coexist; the dev suffix colors the wording so the two notifications can never be confused. PID + executable path
/// are recorded for the second-launch message.</summary>
internal static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _activate;
    private const uint MbOk = 0, MbIconInformation = 0x40, MbSetForeground = 0x0001_0000;
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    public static bool TryClaim(Action activated)
    {
        var environment = Dalrenor.Environments.DalrenorEnvironments.Name(Dalrenor.Core.Account.HostedEndpoints.BuildEnvironment);
        _mutex = new Mutex(initiallyOwned: false, name: SingleInstanceNames.Mutex(environment));
        try
        {
            // A zero timeout makes this a non-blocking probe. False means another live process
            // owns this environment's mutex, and this launch must exit without touching the shared
            // files.
            if (!_mutex.WaitOne(0)) // another live owner: nothing acquired, nothing to release
            {
                var second = SecondLaunchMessage();
                // A null message means the running copy could not be named, so it is asked to come
                // forward instead. A message box appears only when a name can be given.
                if (second is null) Signal(environment);
                else MessageBoxW(0, second, AppName, MbOk | MbIconInformation | MbSetForeground);
                return false;
            }
        }
        catch (AbandonedMutexException) { } // previous owner died uncleanly; we own it now

        // The event is created only after the mutex is owned. A launch that signals before this
        // point finds no event and falls into the WaitHandleCannotBeOpenedException path.
        _activate = new EventWaitHandle(initialState: false, EventResetMode.AutoReset,
            SingleInstanceNames.Activate(environment));
        // The owner overwrites the previous owner's pid and record files, so a later launch reads
        // this process's details.
        WritePid();
        WriteRecord();
        var signal = _activate;
        // The handle is copied to a local so the loop keeps its own reference. With AutoReset,
        // each Set wakes one wait, so every launch triggers one callback. Callback exceptions are
        // swallowed so one failure cannot end the listener for the rest of the process.
        _ = Task.Run(() => { while (signal.WaitOne()) { try { activated(); } catch { } } });
        return true;
    }

    /// <summary>
    /// Every build environment other than Production shares the dev caption.
    /// </summary>
    private static string AppName => Dalrenor.Core.Account.HostedEndpoints.BuildEnvironment != DalrenorEnvironment.Production ? "Dalrenor-Dev" : "Dalrenor";
    private static string PidPath => Path.Combine(Dalrenor.Core.IO.UserDataRoots.LocalAppDataRoot, "instance.pid");
    private static string RecordPath => Path.Combine(Dalrenor.Core.IO.UserDataRoots.LocalAppDataRoot, "instance.json");

    /// <summary>Names THIS environment's running app when it is still there — process id, executable path, or environment record — and says
    /// only that one is already open otherwise. Provenance flows from trusted sources only: never a second-launch argument, which a malicious caller could craft.</summary>
    private static string? SecondLaunchMessage()
    {
        try
        {
            var selfPath = Environment.ProcessPath;
            var pid = ReadPid();
            // A pid equal to our own, or a non-positive pid from a missing or unreadable file,
            // cannot identify another process. Null then falls back to signalling.
            if (string.IsNullOrEmpty(selfPath) || pid <= 0 || pid == Environment.ProcessId) return null;
            string? runningPath = null;
            // GetProcessById throws ArgumentException when no process has that id, so no running
            // copy is named.
            try { using var p = System.Diagnostics.Process.GetProcessById(pid); runningPath = p.MainModule?.FileName; }
            catch (ArgumentException) { return null; } // not running: no name
            catch { }                                   // unreadable (access denied): fall through to the record
            RunningInstance? record = null;
            try { record = RunningInstance.Parse(File.ReadAllText(RecordPath)); } catch { }
            return RunningInstance.SecondLaunchMessage(AppName, Dalrenor.Environments.BuildProvenance.Current.IsOfficial, selfPath, pid, runningPath, record);
        }
        catch { return null; } // the second-launch courtesy must never itself fail the app
    }

    /// <summary>Targets the specific named event for the environment being launched. Environments signal only their own instance.</summary>
    private static void Signal(string environment)
    {
        try
        {
            // Grant the running instance the right to take the foreground.
            AllowSetForegroundWindow(ReadPid());
            using var handle = EventWaitHandle.OpenExisting(SingleInstanceNames.Activate(environment));
            handle.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { } // pre-existing or stale instance with no listener
        catch { }
    }

    private static void WritePid()
    {
        try { Directory.CreateDirectory(Dalrenor.Core.IO.UserDataRoots.LocalAppDataRoot); File.WriteAllText(PidPath, Environment.ProcessId.ToString()); }
        catch { }
    }

    private static void WriteRecord()
    {
        try
        {
            var record = new RunningInstance(Environment.ProcessId, Dalrenor.Environments.BuildProvenance.Current.IsOfficial, Environment.ProcessPath ?? "",
                Dalrenor.App.Services.AppUpdateService.InstalledVersion());
            File.WriteAllText(RecordPath, record.Serialize());
        }
        catch { }
    }

    private static int ReadPid()
    {
        // A missing, unreadable or non-numeric file yields -1, which callers treat as no pid.
        try { return int.TryParse(File.ReadAllText(PidPath).Trim(), out var pid) ? pid : -1; } catch { return -1; }
    }
}
