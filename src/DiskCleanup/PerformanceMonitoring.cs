/*
 * Reads live system metrics for a monitoring view: counter values from the Windows performance
 * data helper, GPU readings from NVML, network throughput and per-application CPU and memory use.
 * PerformanceCounterQuery wraps one counter path, and SystemMonitor owns two of them.
 * SystemMonitor turns their raw instance values into single GPU-usage and CPU-temperature figures.
 * SystemMonitor also keeps the previous byte totals, CPU times and stopwatches between calls, so
 * rates come from the difference between two consecutive calls and the first call of each sampler
 * yields zeros. Hardware keeps its own static NVML state, set up once on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Resources;

namespace DiskCleanup;

/// <summary>
/// Holds one PDH query with a single counter added by its English path; a failure at any setup step
/// leaves the object unready instead of throwing.
/// </summary>
public sealed class PerformanceCounterQuery : IDisposable
{
    /// <summary>
    /// Asks PDH for values as doubles.
    /// </summary>
    private const uint PDH_FMT_DOUBLE = 0x00000200;
    /// <summary>
    /// Leaves percentages above 100 uncapped, which is why callers clamp the results themselves.
    /// </summary>
    private const uint PDH_FMT_NOCAP100 = 0x00008000;
    /// <summary>
    /// Status returned by a sizing call when a buffer is needed; its size is written back through
    /// bufferSize.
    /// </summary>
    private const uint PDH_MORE_DATA = 0x800007D2;

    private readonly IntPtr queryHandle;
    private readonly IntPtr counterHandle;
    /// <summary>
    /// True only when the query was opened, the counter added and a first sample collected.
    /// </summary>
    private readonly bool isReady;

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQuery", CharSet = CharSet.Unicode)]
    private static extern int OpenQuery(string dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounter", CharSet = CharSet.Unicode)]
    private static extern int AddEnglishCounter(IntPtr query, string counterPath, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern int CollectQueryData(IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArray", CharSet = CharSet.Unicode)]
    private static extern int GetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern int CloseQuery(IntPtr query);

    /// <summary>
    /// Rate counters need an earlier sample to compare against, so the constructor collects once
    /// and the first ReadCounterValues call can return real values.
    /// </summary>
    public PerformanceCounterQuery(string counterPath)
    {
        try
        {
            // An early return leaves isReady false, so ReadCounterValues will return null for the
            // life of the object.
            if (OpenQuery(null, IntPtr.Zero, out queryHandle) != 0) return;
            if (AddEnglishCounter(queryHandle, counterPath, IntPtr.Zero, out counterHandle) != 0) return;
            CollectQueryData(queryHandle);
            this.isReady = true;
        }
        catch
        {
            this.isReady = false;
        }
    }

    /// <summary>
    /// Returns null when the counter never became ready and an empty list when a collection or
    /// formatting step fails, so callers can tell an unusable counter from a temporarily empty
    /// read.
    /// </summary>
    public List<(string Instance, double Value)> ReadCounterValues()
    {
        if (!isReady) return null;
        List<(string, double)> results = new List<(string, double)>();

        try
        {
            if (CollectQueryData(queryHandle) != 0) return results;

            uint size = 0;
            uint count;
            // Calls with no buffer first so PDH reports the required byte size; anything other
            // than PDH_MORE_DATA with a non-zero size means there is nothing to read.
            int status = GetFormattedCounterArray(counterHandle, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, IntPtr.Zero);
            if (status != unchecked((int)PDH_MORE_DATA) || size == 0) return results;

            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                status = GetFormattedCounterArray(counterHandle, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer);
                if (status != 0) return results;

                // Each item is read by fixed offsets that match the 64-bit item layout: the name
                // pointer at 0, the status at 8 and the double value at 16, for 24 bytes per item.
                for (int i = 0; i < count; i++)
                {
                    IntPtr item = buffer + (i * 24);
                    int cStatus = Marshal.ReadInt32(item + 8);
                    // Keeps only the valid-data and new-data statuses (0 and 1) and skips
                    // instances whose value could not be computed.
                    if (cStatus != 0 && cStatus != 1) continue;

                    IntPtr namePtr = Marshal.ReadIntPtr(item);
                    string name = Marshal.PtrToStringUni(namePtr) ?? StringTable.GetString20();
                    double value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item + 16));
                    results.Add((name, value));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// Closing the query also releases the counter added to it, so the counter handle needs no
    /// separate close.
    /// </summary>
    public void Dispose()
    {
        if (queryHandle != IntPtr.Zero) CloseQuery(queryHandle);
    }
}

/// <summary>
/// Reads the first NVML GPU (index 0) through static state that is set up lazily and shared by
/// every caller.
/// </summary>
public static class Hardware
{
    private static IntPtr deviceHandle;
    private static bool initAttempted;
    private static bool initialized;
    /// <summary>
    /// Stays at its default value unless NVML initialization succeeds and the device name is read.
    /// </summary>
    private static string gpuName = StringTable.GetString20();

    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
    private static extern int NvmlInit();

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
    private static extern int GetHandleByIndex(uint index, out IntPtr device);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
    private static extern int GetTemperature(IntPtr device, int sensorType, out uint temperature);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName")]
    private static extern int GetName(IntPtr device, byte[] name, uint length);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")]
    private static extern int GetMemoryInfo(IntPtr device, out GpuMemoryInfo memory);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFanSpeed")]
    private static extern int GetFanSpeed(IntPtr device, out uint speed);

    public static string GetGpuName()
    {
        return gpuName;
    }

    private static void SetGpuName(string name)
    {
        gpuName = name;
    }

    /// <summary>
    /// Runs the NVML setup only once; every later call returns that first outcome, so a failed init
    /// is never retried in this process.
    /// </summary>
    private static bool TryInitialize()
    {
        if (initAttempted) return initialized;
        initAttempted = true;

        try
        {
            if (NvmlInit() != 0 || GetHandleByIndex(0, out deviceHandle) != 0) return false;

            // NVML writes a NUL-terminated name into the 96-byte buffer, so trailing NULs and
            // whitespace are trimmed after decoding.
            byte[] nameBuffer = new byte[96];
            if (GetName(deviceHandle, nameBuffer, (uint)nameBuffer.Length) == 0)
            {
                SetGpuName(System.Text.Encoding.UTF8.GetString(nameBuffer).TrimEnd('\0').Trim());
            }

            initialized = true;
        }
        catch
        {
            initialized = false;
        }

        return initialized;
    }

    /// <summary>
    /// Each reading is tried on its own, so one failing call leaves only that field null or 0 while
    /// the others are still filled in.
    /// </summary>
    public static (int? TemperatureC, ulong UsedMb, ulong TotalMb, int? FanPercent) ReadSnapshot()
    {
        if (!TryInitialize()) return (null, 0, 0, null);

        int? temperature = null;
        int? fan = null;
        ulong usedMb = 0;
        ulong totalMb = 0;

        try
        {
            uint value;
            // Sensor type 0 selects the GPU core sensor.
            if (GetTemperature(deviceHandle, 0, out value) == 0) temperature = (int)value;
        }
        catch
        { }

        try
        {
            GpuMemoryInfo memory;
            if (GetMemoryInfo(deviceHandle, out memory) == 0)
            {
                // Copies Used and Total straight from the struct without converting them.
                usedMb = memory.Used;
                totalMb = memory.Total;
            }
        }
        catch
        { }

        try
        {
            uint fanSpeed;
            if (GetFanSpeed(deviceHandle, out fanSpeed) == 0) fan = (int)fanSpeed;
        }
        catch
        { }

        return (temperature, usedMb, totalMb, fan);
    }

    /// <summary>
    /// Sequential layout mirrors the native memory struct field order (total, free, used), so all
    /// three fields must stay in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GpuMemoryInfo
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }
}

/// <summary>
/// Record with hand-written accessors instead of positional properties; PrintMembers and
/// Deconstruct are written out so ToString and deconstruction still show all three values.
/// </summary>
public record ProcessInfo
{
    private string name;
    private double cpuPercent;
    private long memoryBytes;

    public ProcessInfo(string name, double cpuPercent, long memoryBytes)
    {
        this.name = name;
        this.cpuPercent = cpuPercent;
        this.memoryBytes = memoryBytes;
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public double GetCpuPercent()
    {
        return cpuPercent;
    }

    public void SetCpuPercent(double value)
    {
        cpuPercent = value;
    }

    public long GetMemoryBytes()
    {
        return memoryBytes;
    }

    public void SetMemoryBytes(long value)
    {
        memoryBytes = value;
    }

    protected virtual bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.GetString218());
        builder.Append(GetName());
        builder.Append(StringTable.GetString219());
        builder.Append(GetCpuPercent().ToString());
        builder.Append(StringTable.GetString220());
        builder.Append(GetMemoryBytes().ToString());
        return true;
    }

    public void Deconstruct(out string name, out double cpuPercent, out long memoryBytes)
    {
        name = GetName();
        cpuPercent = GetCpuPercent();
        memoryBytes = GetMemoryBytes();
    }
}

public class SystemMonitor
{
    private readonly PerformanceCounterQuery gpuCounter = new PerformanceCounterQuery(StringTable.GetString222());
    private readonly PerformanceCounterQuery temperatureCounter = new PerformanceCounterQuery(StringTable.GetString223());
    private readonly Stopwatch networkStopwatch = new Stopwatch();
    private readonly Dictionary<int, TimeSpan> previousCpuTimes = new Dictionary<int, TimeSpan>();
    private readonly Stopwatch processStopwatch = new Stopwatch();
    private long lastBytesReceived;
    private long lastBytesSent;

    /// <summary>
    /// Case-insensitive map from process name to display name. It is seeded with fixed entries, and
    /// ResolveDisplayName adds to it, so it also caches every name resolved later.
    /// </summary>
    private readonly Dictionary<string, string> displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.GetString224()] = StringTable.GetString225(),
        [StringTable.GetString226()] = StringTable.GetString227(),
        [StringTable.GetString228()] = StringTable.GetString229(),
        [StringTable.GetString230()] = StringTable.GetString231(),
        [StringTable.GetString232()] = StringTable.GetString233(),
        [StringTable.GetString234()] = StringTable.GetString235(),
        [StringTable.GetString236()] = StringTable.GetString237(),
        [StringTable.GetString238()] = StringTable.GetString239(),
        [StringTable.GetString240()] = StringTable.GetString241(),
        [StringTable.GetString242()] = StringTable.GetString243(),
        [StringTable.GetString244()] = StringTable.GetString245(),
        [StringTable.GetString246()] = StringTable.GetString247(),
        [StringTable.GetString247()] = StringTable.GetString247(),
    };

    /// <summary>
    /// Resolves a name as follows: a known name first, then the executable's file description if it
    /// is non-empty and at most 40 characters, and otherwise the raw process name. The result is
    /// cached, so the module lookup runs once per process name.
    /// </summary>
    private string ResolveDisplayName(Process process)
    {
        string processName = process.ProcessName;
        if (displayNames.TryGetValue(processName, out string knownName)) return knownName;

        string displayName = processName;
        try
        {
            // Reading MainModule can throw for protected or exited processes; the catch keeps the
            // raw process name in that case.
            string description = process.MainModule?.FileVersionInfo.FileDescription?.Trim();
            if (!string.IsNullOrEmpty(description) && description.Length <= 40) displayName = description;
        }
        catch
        { }

        displayNames[processName] = displayName;
        return displayName;
    }

    /// <summary>
    /// Returns null when the counter is unusable and 0 when it gave no instances.
    /// </summary>
    public double? GetGpuUsagePercent()
    {
        var samples = gpuCounter.ReadCounterValues();
        if (samples == null) return null;
        if (samples.Count == 0) return 0;

        // Instances are grouped by the text after a marker string, skipping 8 characters from
        // where the marker starts; instances without the marker share one group. Each group's
        // values are summed and the largest sum is taken. For example, groups {30, 50} and {20}
        // give max(80, 20) = 80.
        var usage = samples.GroupBy(i => i.Instance.IndexOf(StringTable.GetString475(), StringComparison.OrdinalIgnoreCase) < 0
                ? StringTable.GetString476()
                : i.Instance.Substring(i.Instance.IndexOf(StringTable.GetString475(), StringComparison.OrdinalIgnoreCase) + 8))
            .Select(g => g.Sum(x => x.Value))
            .DefaultIfEmpty(0)
            .Max();

        return Math.Clamp(usage, 0, 100);
    }

    public double? GetCpuTemperature()
    {
        var samples = temperatureCounter.ReadCounterValues();
        if (samples == null || samples.Count == 0) return null;

        // Takes the hottest instance and subtracts 273.15 to turn a Kelvin reading into Celsius;
        // for example, 318.15 gives 45.
        double temperature = samples.Max(i => i.Value) - 273.15;
        // Rejects readings outside the open range 5 to 120 °C. The negated comparisons also reject
        // NaN.
        if (!(temperature > 5) || !(temperature < 120)) return null;

        return temperature;
    }

    /// <summary>
    /// Returns bytes per second received and sent, summed over every interface that is up and not
    /// loopback.
    /// </summary>
    public (double Download, double Upload) SampleNetworkRate()
    {
        long download = 0;
        long upload = 0;

        // If enumeration throws partway through, the totals gathered so far are still used and
        // stored.
        try
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                IPInterfaceStatistics statistics = networkInterface.GetIPStatistics();
                download += statistics.BytesReceived;
                upload += statistics.BytesSent;
            }
        }
        catch
        {
        }

        // The first call has no running stopwatch and no stored totals, so it returns (0, 0) and
        // only records a baseline. Negative deltas, such as when an interface drops out, are
        // clamped to 0. For example, 1,000,000 to 3,000,000 received bytes over 2 s gives
        // 1,000,000 B/s.
        double seconds = networkStopwatch.IsRunning ? networkStopwatch.Elapsed.TotalSeconds : 0;
        (double Download, double Upload) result = seconds > 0 && lastBytesReceived > 0
            ? (Math.Max(0, (download - lastBytesReceived) / seconds), Math.Max(0, (upload - lastBytesSent) / seconds))
            : (0, 0);

        lastBytesReceived = download;
        lastBytesSent = upload;
        networkStopwatch.Restart();
        return result;
    }

    /// <summary>
    /// Returns one entry per display name, summing CPU and memory over every process that resolves
    /// to that name.
    /// </summary>
    public List<ProcessInfo> GetProcessSamples()
    {
        // The stopwatch is restarted at once, so the elapsed time covers the whole interval
        // between consecutive calls.
        double elapsedSeconds = processStopwatch.IsRunning ? processStopwatch.Elapsed.TotalSeconds : 0;
        processStopwatch.Restart();
        HashSet<int> activeProcessIds = new HashSet<int>();
        Dictionary<string, (double CpuPercent, long MemoryBytes)> applicationUsage = new Dictionary<string, (double, long)>(StringComparer.OrdinalIgnoreCase);

        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                // Process id 0 and one named process are skipped and left out of the stale-id
                // tracking.
                if (process.Id == 0 || process.ProcessName == StringTable.GetString221()) continue;
                activeProcessIds.Add(process.Id);
                long memoryBytes = 0;
                try { memoryBytes = process.WorkingSet64; }
                catch { }

                double cpuPercent = 0;
                try
                {
                    TimeSpan totalCpu = process.TotalProcessorTime;
                    if (elapsedSeconds > 0 && previousCpuTimes.TryGetValue(process.Id, out TimeSpan previousCpu))
                    {
                        // CPU percent is the CPU time used since the last call divided by wall
                        // time and core count. For example, 0.4 s over 2 s on 4 cores gives 0.4 /
                        // 2 / 4 × 100 = 5%. A process seen for the first time gets 0 and only
                        // stores its baseline.
                        cpuPercent = (totalCpu - previousCpu).TotalSeconds / elapsedSeconds / Environment.ProcessorCount * 100;
                    }

                    previousCpuTimes[process.Id] = totalCpu;
                }
                catch { }

                string applicationName = ResolveDisplayName(process);
                applicationUsage[applicationName] = applicationUsage.TryGetValue(applicationName, out var existing)
                    ? (existing.CpuPercent + cpuPercent, existing.MemoryBytes + memoryBytes)
                    : (cpuPercent, memoryBytes);
            }
            catch
            {
            }
            finally
            {
                // Each Process object is disposed even when reading it throws.
                process.Dispose();
            }
        }

        // Drops CPU baselines of processes that no longer exist so the dictionary does not grow
        // without bound; ToList copies the keys first because removing entries while enumerating
        // the dictionary would throw.
        foreach (int staleId in previousCpuTimes.Keys.Where(id => !activeProcessIds.Contains(id)).ToList()) previousCpuTimes.Remove(staleId);

        // Clamping happens after summing, so an application made of many processes still reports
        // at most 100.
        return applicationUsage.Select(kv => new ProcessInfo(kv.Key, Math.Clamp(kv.Value.CpuPercent, 0, 100), kv.Value.MemoryBytes)).ToList();
    }
}
