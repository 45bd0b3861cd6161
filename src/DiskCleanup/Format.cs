using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Resources;

namespace DiskCleanup;

/// <summary>
/// System information for the dashboard, and the French texts for sizes and durations.
/// </summary>
public static class Format
{
    public static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo(StringTable.GetString281());
    private static readonly string[] units = { StringTable.GetString283(), StringTable.GetString285(), StringTable.GetString286(), StringTable.GetString287(), StringTable.GetString288() };
    private static long previousIdle;
    private static long previousTotal;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetSystemTimes")]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    private static string? ReadMachineString(string subKey, string valueName)
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName) is string value ? value.Trim() : null;
        }
        catch { return null; }
    }

    public static string OsName()
    {
        string product = ReadMachineString(StringTable.GetString273(), StringTable.GetString274()) ?? StringTable.GetString20();
        // Windows 11 still stores "Windows 10" as its product name; its builds start at 22000.
        if (int.TryParse(ReadMachineString(StringTable.GetString273(), StringTable.GetString276()), out int build) && build >= 22000)
            product = product.Replace(StringTable.GetString277(), StringTable.GetString278());
        string? version = ReadMachineString(StringTable.GetString273(), StringTable.GetString275());
        return string.IsNullOrEmpty(version) ? product : product + ' ' + version;
    }

    public static string CpuName() => ReadMachineString(StringTable.GetString279(), StringTable.GetString280()) ?? StringTable.GetString20();

    /// <summary>
    /// Processor use in percent over all cores since the previous call. Kernel time includes idle
    /// time, so busy time is kernel plus user less idle. A failed call gives 0.
    /// </summary>
    public static double Cpu()
    {
        try
        {
            if (!GetSystemTimes(out long idle, out long kernel, out long user)) return 0;
            long total = kernel + user;
            long idleDelta = idle - previousIdle, totalDelta = total - previousTotal;
            previousIdle = idle;
            previousTotal = total;
            return totalDelta > 0 ? Math.Clamp((totalDelta - idleDelta) * 100.0 / totalDelta, 0, 100) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Total and available physical memory in bytes, or zeros when the call fails.
    /// </summary>
    public static (ulong, ulong) TotalMemory()
    {
        try
        {
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            return GlobalMemoryStatusEx(ref status) ? (status.TotalPhys, status.AvailPhys) : (0, 0);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Size, free space and name ("C:") of the drive that holds Windows, or zeros when it cannot be
    /// read.
    /// </summary>
    public static (long, long, string) MainDisk()
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            return (drive.TotalSize, drive.AvailableFreeSpace, drive.Name.TrimEnd('\\'));
        }
        catch { return (0, 0, StringTable.GetString20()); }
    }

    /// <summary>
    /// 1536 gives "1,5 Ko"; values past 1024 To stay in To.
    /// </summary>
    public static string FormatBytes(double bytes)
    {
        int unit = 0;
        while (Math.Abs(bytes) >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return bytes.ToString(StringTable.GetString282(), French) + units[unit];
    }

    /// <summary>
    /// The two largest units: "3 j 4 h", "4 h 12 min", or "12 min" under an hour.
    /// </summary>
    public static string FormatUptime(TimeSpan time) =>
        time.Days > 0 ? $"{time.Days}{StringTable.GetString289()}{time.Hours}{StringTable.GetString290()}"
        : time.Hours > 0 ? $"{time.Hours}{StringTable.GetString291()}{time.Minutes}{StringTable.GetString292()}"
        : $"{time.Minutes}{StringTable.GetString292()}";
}
