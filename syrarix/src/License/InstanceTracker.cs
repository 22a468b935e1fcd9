using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using syrarix.Data;
using Rhino;

namespace syrarix.License;

public sealed class InstanceTracker : IDisposable
{
    private const string MutexName = @"Global\Syrarix_InstanceTrackerLock";
    private const string FileName = "instances.pid";

    private static InstanceTracker? _instance;
    private bool _isFirst;
    private readonly int _myPid;
    private readonly string _filePath;
    private readonly Mutex _fileMutex;
    private bool _disposed;

    public bool IsFirstInstance => _isFirst;

    private InstanceTracker()
    {
        _myPid = Environment.ProcessId;
        _filePath = Path.Combine(Constants.LocalAppDataPath, FileName);
        // Named in the Global namespace so every Rhino process in any session on this machine
        // serialises access to the same pid file.
        _fileMutex = new Mutex(false, MutexName);
        // Registration runs before the Closing handler is attached, so the count already includes
        // this process when the constructor returns.
        _isFirst = RegisterInstance();
        RhinoApp.Closing += OnRhinoClosing;
    }

    public static void Initialize()
    {
        // Only the first call creates the tracker, so a process registers its PID once.
        if (_instance is null)
            _instance = new InstanceTracker();
    }

    private void OnRhinoClosing(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        // Dispose runs both from the Closing event and from direct calls; the flag makes the lease
        // release and the mutex disposal happen at most once.
        if (_disposed) return;
        _disposed = true;

        RhinoApp.Closing -= OnRhinoClosing;
        // Only the process that leaves the pid file empty releases the shared lease; earlier
        // closers leave it held for the Rhino copies still running.
        if (UnregisterInstance())
            SyrarixData.AuthService.ReleaseLicenseForShutdown(); // last detected Rhino is closing — free the shared lease
        _fileMutex.Dispose();
    }

    // Appends this PID to the shared pid file (a total Rhino instance count).
    // Returns true when, after dropping unalive pids, this is the only Rhino left — i.e. the first.
    private bool RegisterInstance()
    {
        try
        {
            // Both the read and the rewrite of the file happen inside the mutex, so two Rhino
            // copies starting together cannot overwrite each other's PID.
            _fileMutex.WaitOne();
            var pids = ReadAlivePids();
            var first = pids.Count == 0;
            // The file is rewritten with dead PIDs already dropped, so stale entries from crashed
            // sessions never accumulate.
            pids.Add(_myPid);
            WritePids(pids);
            return first;
        }
        catch (AbandonedMutexException) { return true; }
        finally { _fileMutex.ReleaseMutex(); }
    }

    // Removes this PID, also dropping unalive pids, then reports whether any Rhino is still running.
    // Returns true only when the last live Rhino has closed — the one that should release the shared lease.
    private bool UnregisterInstance()
    {
        try
        {
            _fileMutex.WaitOne();
            var pids = ReadAlivePids();
            pids.Remove(_myPid);
            var last = pids.Count == 0;
            WritePids(pids);
            return last;
        }
        catch (AbandonedMutexException) { return true; }
        finally { _fileMutex.ReleaseMutex(); }
    }

    // Total Rhino instances currently registered.
    public static int GetAliveInstanceCount()
    {
        // These static helpers create and register the tracker on first use, so calling them also
        // counts this process.
        if (_instance is null) _instance = new InstanceTracker();

        return _instance.ReadAlivePids().Count;
    }

    // Determines if the current Rhino instance is the lowest registered PID (the designated instance).
    public static bool IsDesignatedInstance()
    {
        if (_instance is null) _instance = new InstanceTracker();

        var pids = _instance.ReadAlivePids();
        // The file keeps registration order, so pids[0] is the earliest surviving registrant
        // rather than the numerically lowest PID; an empty list also counts as designated.
        return pids.Count == 0 || pids[0] == _instance._myPid;
    }

    // A PID is alive only if it belongs to a Rhino-named process; a recycled Windows PID (pointing at an
    // unrelated process) no longer counts.
    private List<int> ReadAlivePids()
        => CleanupDeadPids(ReadPidsFromFile());

    private List<int> ReadPidsFromFile()
    {
        if (!File.Exists(_filePath)) return [];
        try
        {
            // One malformed line makes parsing throw, and the catch then treats the whole file as
            // empty.
            return File.ReadAllLines(_filePath)
                .Select(l => int.Parse(l.Trim()))
                .Distinct()
                .ToList();
        }
        catch { return []; }
    }

    private void WritePids(List<int> pids)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var lines = pids.Select(p => p.ToString()).ToArray();
        File.WriteAllLines(_filePath, lines, Encoding.UTF8);
    }

    // Keeps a PID only if its process is alive AND genuinely Rhino. Cross-referencing the process name guards
    // against Windows recycling the PID to an unrelated process after an unclean exit, which would otherwise
    // leave the tracker believing a dead Rhino is still running.
    private static List<int> CleanupDeadPids(List<int> pids)
    {
        var alive = new List<int>();
        foreach (var pid in pids)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (process.HasExited)
                    continue;

                // Both the publisher name and the process name must match; a process whose main
                // module cannot be read throws and is dropped as dead.
                var isRhino = string.Equals(
                        FileVersionInfo.GetVersionInfo(process.MainModule!.FileName).CompanyName,
                        "Robert McNeel & Associates",
                        StringComparison.OrdinalIgnoreCase)
                    && process.ProcessName.Contains("Rhino", StringComparison.OrdinalIgnoreCase);

                if (isRhino)
                    alive.Add(pid);
            }
            catch
            {
                // Process no longer exists, or is inaccessible — treat as dead
            }
        }

        return alive;
    }
}
