/*
 * Closes chosen processes to free memory, can switch the active Windows power plan, and saves
 * enough state to undo that switch later. Optimize loads the saved GameModeState and records the
 * prior plan only when no session is active. It asks each target to close, then force-kills or
 * reports survivors, and saves the state as active. RestorePowerPlan reads that state back,
 * reapplies the saved plan and resets the file to inactive, so it is meant to follow Optimize.
 * Separate helpers read and write two registry flags.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Optimiseur;
using Resources;

namespace DiskCleanup;

public static class GameModeManager
{
    public static readonly Guid HighPerformanceGuid = new(StringTable.GetString55());
    /// <summary>
    /// The settings file sits under the per-user local application data folder; its folder and file
    /// names come from StringTable.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString56(), StringTable.GetString57());
    /// <summary>
    /// These 22 items are shared statics, so memory figures set on them persist between calls. The
    /// first nine are enabled and force-killable, the next five are neither, and the last eight are
    /// disabled but force-killable.
    /// </summary>
    public static readonly OptimizationItem[] Targets =
    {
        CreateTarget(StringTable.GetString58(), StringTable.GetString58(), StringTable.GetString59(), true, true),
        CreateTarget(StringTable.GetString60(), StringTable.GetString61(), StringTable.GetString62(), true, true),
        CreateTarget(StringTable.GetString63(), StringTable.GetString64(), StringTable.GetString62(), true, true),
        CreateTarget(StringTable.GetString65(), StringTable.GetString66(), StringTable.GetString67(), true, true),
        CreateTarget(StringTable.GetString68(), StringTable.GetString69(), StringTable.GetString70(), true, true),
        CreateTarget(StringTable.GetString71(), StringTable.GetString72(), StringTable.GetString73(), true, true),
        CreateTarget(StringTable.GetString74(), StringTable.GetString74(), StringTable.GetString73(), true, true),
        CreateTarget(StringTable.GetString75(), StringTable.GetString76(), StringTable.GetString77(), true, true),
        CreateTarget(StringTable.GetString78(), StringTable.GetString78(), StringTable.GetString79(), true, true),
        CreateTarget(StringTable.GetString80(), StringTable.GetString81(), StringTable.GetString82(), false, false),
        CreateTarget(StringTable.GetString83(), StringTable.GetString84(), StringTable.GetString82(), false, false),
        CreateTarget(StringTable.GetString85(), StringTable.GetString86(), StringTable.GetString87(), false, false),
        CreateTarget(StringTable.GetString88(), StringTable.GetString89(), StringTable.GetString87(), false, false),
        CreateTarget(StringTable.GetString90(), StringTable.GetString91(), StringTable.GetString87(), false, false),
        CreateTarget(StringTable.GetString92(), StringTable.GetString92(), StringTable.GetString93(), false, true),
        CreateTarget(StringTable.GetString94(), StringTable.GetString94(), StringTable.GetString95(), false, true),
        CreateTarget(StringTable.GetString96(), StringTable.GetString96(), StringTable.GetString97(), false, true),
        CreateTarget(StringTable.GetString98(), StringTable.GetString99(), StringTable.GetString100(), false, true),
        CreateTarget(StringTable.GetString101(), StringTable.GetString102(), StringTable.GetString103(), false, true),
        CreateTarget(StringTable.GetString104(), StringTable.GetString104(), StringTable.GetString105(), false, true),
        CreateTarget(StringTable.GetString106(), StringTable.GetString107(), StringTable.GetString108(), false, true),
        CreateTarget(StringTable.GetString109(), StringTable.GetString110(), StringTable.GetString111(), false, true),
    };

    [DllImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
    private static extern uint PowerGetActiveScheme(nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerSetActiveScheme")]
    private static extern uint PowerSetActiveScheme(nint userRootPowerKey, ref Guid schemeGuid);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Lookups use processName, while displayName is what groups entries and appears in results.
    /// </summary>
    private static OptimizationItem CreateTarget(string processName, string displayName, string description, bool enabled, bool forceKill)
    {
        var item = new OptimizationItem { ProcessName = processName, DisplayName = displayName, Description = description };
        item.SetEnabled(enabled);
        // ForceKill marks a target that may be force-killed when it does not close on its own.
        if (forceKill) item.SetForceKill(true);
        return item;
    }

    public static GameModeState LoadSettings()
    {
        // A missing or unreadable file, or invalid JSON, yields a default state; a JSON null also
        // falls back through the ?? operator.
        try { return System.Text.Json.JsonSerializer.Deserialize<GameModeState>(File.ReadAllText(SettingsPath)) ?? new GameModeState(); }
        catch { return new GameModeState(); }
    }

    private static void SaveSettings(GameModeState state)
    {
        // Write failures are swallowed, so a lost save means RestorePowerPlan later finds no
        // previous plan to reapply.
        try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(state)); }
        catch { /* no-op */ }
    }

    public static Guid? GetActivePlanGuid()
    {
        try
        {
            // A nonzero return is an error code. On success the API allocates the GUID buffer,
            // which is copied out and then released with LocalFree.
            if (PowerGetActiveScheme(IntPtr.Zero, out var id) != 0) return null;
            var g = Marshal.PtrToStructure<Guid>(id);
            LocalFree(id);
            return g;
        }
        catch { return null; }
    }

    private static bool SetActivePlan(Guid plan)
    {
        // Only a zero return from PowerSetActiveScheme counts as success.
        try { return PowerSetActiveScheme(IntPtr.Zero, ref plan) == 0; }
        catch { return false; }
    }

    public static List<OptimizationItem> GetRunningTargets()
    {
        var list = new List<OptimizationItem>();
        foreach (var m in Targets)
        {
            // ws sums the working sets of every process sharing this name.
            long ws = 0;
            var running = false;
            foreach (var p in Process.GetProcessesByName(m.ProcessName))
            {
                running = true;
                try { ws += p.WorkingSet64; } catch { /* not accessible */ }
                p.Dispose();
            }
            // Several entries share a DisplayName, so each is listed once, under the first running
            // entry. SetMemoryBytes stores the summed working set of all processes with that name.
            if (running && list.All(e => e.DisplayName != m.DisplayName)) { m.SetMemoryBytes(ws); list.Add(m); }
        }
        return list;
    }

    public static OptimizationResult Optimize(IEnumerable<OptimizationItem> targets, bool switchPowerPlan)
    {
        var st = LoadSettings();
        var wasHighPerf = false;
        if (switchPowerPlan)
        {
            var cur = GetActivePlanGuid();
            // The plan is switched only when the current plan is known and differs. If it cannot
            // be read, nothing changes and PlanSwitched stays false.
            if (cur is { } v && v != HighPerformanceGuid)
            {
                // While a session is already active, the plan saved by the first run is kept, so
                // repeated runs cannot replace it with the high-performance plan they set.
                if (!st.Active) st.PreviousPowerPlan = cur;
                // PlanSwitched reports whether the switch succeeded; an already-active
                // high-performance plan also reports true without a switch.
                wasHighPerf = SetActivePlan(HighPerformanceGuid);
            }
            else if (cur == HighPerformanceGuid) wasHighPerf = true;
        }
        var killed = 0;
        long mem = 0;
        var failed = new List<string>();
        foreach (var m in targets)
        {
            // This snapshot is taken before closing so the memory credited reflects usage before
            // shutdown; it is disposed after the survivor pass.
            var procs = Process.GetProcessesByName(m.ProcessName);
            long ws = 0;
            // Only processes with a main window get a close request; windowless ones can end only
            // through the force-kill pass.
            foreach (var p in procs) { try { ws += p.WorkingSet64; if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { /* access denied */ } }
            // The 2.5 s wait runs for every target, even one with no process, so four targets
            // block for at least 10 s.
            Thread.Sleep(2500);
            var remaining = false;
            foreach (var p in Process.GetProcessesByName(m.ProcessName))
            {
                // Force-kills the whole process tree only for items flagged ForceKill; any other
                // survivor is reported as still running instead.
                try { if (m.GetForceKill()) { p.Kill(true); p.WaitForExit(3000); } else remaining = true; }
                catch { remaining = true; }
                finally { p.Dispose(); }
            }
            foreach (var p in procs) p.Dispose();
            // A target with no running process counts as closed and adds 0 bytes; memory is
            // credited only when no instance survives.
            if (remaining) failed.Add(m.DisplayName);
            else { killed++; mem += ws; }
        }
        // The session is marked active even when nothing closed and no plan was switched.
        st.Active = true;
        SaveSettings(st);
        return new OptimizationResult(wasHighPerf, killed, mem, failed);
    }

    public static bool RestorePowerPlan()
    {
        var st = LoadSettings();
        var ok = true;
        // With no saved plan, ok stays true. The state is reset either way, so a failed restore
        // discards the saved plan.
        if (st.PreviousPowerPlan is { } p) ok = SetActivePlan(p);
        SaveSettings(new GameModeState { Active = false });
        return ok;
    }

    public static bool ReadGameModeFlag()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(StringTable.GetString51());
            // Returns false only when the value exists as the integer 0; a missing key or value, a
            // non-integer value or an exception all give true.
            return (k?.GetValue(StringTable.GetString52()) is not int v || v != 0);
        }
        catch { return true; }
    }

    public static void WriteGameModeFlag()
    {
        try
        {
            // CreateSubKey opens the key for writing, creating it if absent, then stores the DWORD
            // 1.
            using var k = Registry.CurrentUser.CreateSubKey(StringTable.GetString51(), true)!;
            k.SetValue(StringTable.GetString52(), 1, RegistryValueKind.DWord);
        }
        catch { /* no-op */ }
    }

    public static bool? ReadGpuSchedulingFlag()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(StringTable.GetString53());
            // Integer 2 gives true and any other integer false; a missing key, a missing or
            // non-integer value, or an exception gives null.
            return k?.GetValue(StringTable.GetString54()) is int v ? v == 2 : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// FreedBytes sums pre-close working sets of targets that fully closed; StillRunning lists
    /// display names of targets with survivors.
    /// </summary>
    public record OptimizationResult(bool PlanSwitched, int ClosedCount, long FreedBytes, List<string> StillRunning);
}
