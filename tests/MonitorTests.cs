/*
 * Checks that SystemMonitor needs two process samples before it reports load, and that the
 * network, GPU and temperature readers give zero or null here.
 */
using System.Diagnostics;
using DiskCleanup;
using Xunit;

namespace Optimiseur.Tests;

public class MonitorTests
{
    [Fact]
    public void ProcessSamplesShowABusyChildOnTheSecondCall()
    {
        var monitor = new SystemMonitor();
        // exec replaces the shell with yes, so the busy process is listed under the name yes.
        using var busy = Process.Start("sh", new[] { "-c", "exec yes > /dev/null" });
        try
        {
            Thread.Sleep(300);
            // The test expects every load to be zero on the first call, before any earlier sample
            // exists.
            Assert.All(monitor.GetProcessSamples(), p => Assert.Equal(0, p.GetCpuPercent()));
            Thread.Sleep(500);
            var yes = monitor.GetProcessSamples().Single(p => p.GetName() == "yes");
            Assert.True(yes.GetCpuPercent() > 0);
            Assert.True(yes.GetMemoryBytes() > 0);
        }
        finally { busy.Kill(); }
    }

    [Fact]
    public void FirstNetworkSampleIsZeroAndPdhReadersGiveNullWithoutPdh()
    {
        var monitor = new SystemMonitor();
        Assert.Equal((0d, 0d), monitor.SampleNetworkRate());
        Assert.Null(monitor.GetGpuUsagePercent());
        Assert.Null(monitor.GetCpuTemperature());
    }
}
