/*
 * Runs copies of sleep named after two game mode targets, one marked for forced closing and one
 * not. It checks that Optimize closes only the first, reports the second as still running, and
 * sets the saved Active flag until RestorePowerPlan clears it.
 */
using System.Diagnostics;
using DiskCleanup;
using Xunit;

namespace Optimiseur.Tests;

public class GameModeTests
{
    /// <summary>
    /// Starts a copy of sleep under a target's process name.
    /// </summary>
    private static Process StartAs(string dir, string processName)
    {
        string copy = Path.Combine(dir, processName);
        File.Copy("/bin/sleep", copy);
        // Read and execute bits are enough for the copy to be started.
        File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(copy, "60");
    }

    [Fact]
    public void OptimizeClosesForceClosableTargetsAndReportsTheOthers()
    {
        // Targets must hold at least one entry of each kind, or First throws.
        var closable = GameModeManager.Targets.First(t => t.GetForceKill());
        var kept = GameModeManager.Targets.First(t => !t.GetForceKill());
        string dir = Directory.CreateTempSubdirectory("game").FullName;
        using var first = StartAs(dir, closable.ProcessName);
        using var second = StartAs(dir, kept.ProcessName);
        try
        {
            // Gives both processes time to appear before the running targets are read.
            Thread.Sleep(200);
            var running = GameModeManager.GetRunningTargets();
            Assert.Contains(closable, running);
            Assert.Contains(kept, running);
            Assert.True(closable.GetMemoryBytes() > 0);

            // Only the target marked for forced closing may end; the other is expected by display
            // name in StillRunning.
            var report = GameModeManager.Optimize(new[] { closable, kept }, true);

            Assert.False(report.PlanSwitched);
            Assert.Equal(1, report.ClosedCount);
            Assert.True(report.FreedBytes > 0);
            Assert.Equal(new[] { kept.DisplayName }, report.StillRunning);
            Assert.True(first.HasExited);
            Assert.False(second.HasExited);
            Assert.True(GameModeManager.LoadSettings().Active);

            GameModeManager.RestorePowerPlan();
            Assert.False(GameModeManager.LoadSettings().Active);
        }
        finally
        {
            // The first process was already closed by Optimize; without this, the second would
            // sleep on for up to 60 seconds.
            if (!second.HasExited) second.Kill();
            Directory.Delete(dir, true);
        }
    }
}
