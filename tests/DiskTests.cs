/*
 * Runs the disk scan against a shell script that echoes back a prepared JSON answer. Each test
 * writes that answer, lets the scan start the script, and then checks two things: the command line
 * the script received and the disk records built from the answer. The script shadows any real
 * program of that name only between the constructor and Dispose.
 */
using System.Text;
using DiskCleanup;
using Resources;
using Xunit;

namespace Optimiseur.Tests;

/// <summary>
/// Puts a script named as the PowerShell entry first on PATH; it records its arguments and prints
/// the document that each test writes beside it.
/// </summary>
public class DiskTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("disks").FullName;
    private readonly string oldPath = Environment.GetEnvironmentVariable("PATH")!;

    public DiskTests()
    {
        string script = Path.Combine(dir, StringTable.GetString23());
        // The script writes each argument on its own line to args and prints out.json. It finds
        // both files through its own folder, so it works from any temporary path.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args\"\ncat \"$(dirname \"$0\")/out.json\"\n");
        // Without the execute bit, starting the process would fail before the script runs.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + oldPath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", oldPath);
        Directory.Delete(dir, true);
    }

    private Dictionary<string, CleanupPlan> Scan(string json)
    {
        File.WriteAllText(Path.Combine(dir, "out.json"), json);
        return DiskInventory.GetDiskRecords().ToDictionary(d => d.GetId());
    }

    [Fact]
    public void ScanReadsDisksVolumesAndReliability()
    {
        var disks = Scan("""
            {"disks":[
              {"Id":"0","Name":"Samsung 980","Media":"SSD","Bus":"NVMe","Health":"Healthy","Size":1000204886016},
              {"Id":"1","Name":"Clé","Media":"Unspecified","Bus":"USB","Health":"Warning","Size":1.5},
              {"Id":"2","Name":"Crucial","Media":"SSD","Bus":"SATA","Health":null,"Size":500},
              {"Id":"3","Name":"WD","Media":"HDD","Bus":"SATA","Health":"Unhealthy","Size":2000},
              {"Id":"4","Name":"","Media":"Unspecified","Bus":"RAID"}],
             "parts":{"Disk":"0","Letter":"/"},
             "rel":[{"Id":"2","Temp":38,"Hours":null},{"Id":"0","Temp":41,"Wear":3,"Hours":1234},{"Id":"3","Temp":0,"Wear":"x","Hours":0},{"Id":"9","Temp":50}]}
            """);

        string[] args = File.ReadAllLines(Path.Combine(dir, "args"));
        // All arguments but the last must match the fixed option text, which ends in a space. The
        // last argument is Base64 of UTF-16 text that must contain the disk query.
        Assert.Equal(StringTable.GetString24(), string.Join(' ', args[..^1]) + ' ');
        Assert.Contains("Get-PhysicalDisk", Encoding.Unicode.GetString(Convert.FromBase64String(args[^1])));

        // Per id: a fractional size gives 0 and a null health gives an empty text. USB bus and HDD
        // media get their own labels, and a SATA SSD drops the bus. An empty name with unspecified
        // media falls back to the two default texts.
        Assert.Equal(
            new[] { ("Samsung 980", "SSD NVMe", "Healthy", 1000204886016L), ("Clé", "Disque USB", "Warning", 0), ("Crucial", "SSD", "", 500), ("WD", "Disque dur", "Unhealthy", 2000), ("Disque sans nom", "Type inconnu", "", 0) },
            new[] { "0", "1", "2", "3", "4" }.Select(id => (disks[id].GetFriendlyName(), disks[id].GetCategory(), disks[id].GetHealth(), disks[id].GetSize())));

        // Reliability rows are joined to disks by Id. Disk 3's zero temperature, zero hours and
        // non-numeric wear all come back as null.
        Assert.Equal((41, 3, 1234L), (disks["0"].GetTemperature(), disks["0"].GetWear(), disks["0"].GetPowerOnHours()));
        Assert.Equal((null, null, null), (disks["3"].GetTemperature(), disks["3"].GetWear(), disks["3"].GetPowerOnHours()));
        // parts is a single object here rather than an array, and its letter "/" gains a colon.
        // The size comes from the real drive, so it is only checked as positive.
        Assert.Contains(disks["0"].GetVolumes(), v => v.GetDriveLetter() == "/:" && v.GetTotalSize() > 0);
        Assert.Empty(disks["1"].GetVolumes());
    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"disks\":[{\"Id\":\"0\",")]
    public void EmptyOrBrokenAnswerLeavesOnlyTheVolumes(string json)
    {
        // With no usable answer, only the record under that table key remains, and it still
        // carries the volumes read from the machine.
        var disks = Scan(json);
        Assert.Equal(new[] { StringTable.GetString47() }, disks.Keys);
        Assert.NotEmpty(disks[StringTable.GetString47()].GetVolumes());
    }
}
