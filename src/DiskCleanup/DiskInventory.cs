/*
 * Builds the list of disks, each holding its volumes, for display. A hidden child process runs the
 * embedded script, and its compressed JSON output carries three lists: physical disks, lettered
 * partitions and reliability counters. Disks become CleanupPlan objects, partitions fill a
 * letter-to-disk-number map, and counters are merged into the disk with the same id. Each ready
 * fixed or removable drive then becomes a CleanupOptions volume, attached through that map or else
 * to a catch-all container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Resources;

namespace DiskCleanup
{
    public static class DiskInventory
    {
        // Un seul lancement : disques (MediaType, BusType, santé), partitions
        // avec lettre, et fiabilité (température, usure %, heures) — toutes
        // les données nécessaires à l'affichage, assemblées via DeviceId.
        private const string DiskScript = """

$ErrorActionPreference = 'SilentlyContinue'
$pd = @(Get-PhysicalDisk)
$d = @($pd | ForEach-Object { [pscustomobject]@{ Id = "$($_.DeviceId)"; Name = "$($_.FriendlyName)"; Media = "$($_.MediaType)"; Bus = "$($_.BusType)"; Health = "$($_.HealthStatus)"; Size = [int64]$_.Size } })
$p = @(Get-Partition | Where-Object { $_.DriveLetter } | ForEach-Object { [pscustomobject]@{ Disk = "$($_.DiskNumber)"; Letter = "$($_.DriveLetter)" } })
$r = @($pd | ForEach-Object { $c = $_ | Get-StorageReliabilityCounter; if ($c) { [pscustomobject]@{ Id = "$($_.DeviceId)"; Temp = $c.Temperature; Wear = $c.Wear; Hours = $c.PowerOnHours } } })
ConvertTo-Json -Compress -Depth 4 -InputObject @{ disks = $d; parts = $p; rel = $r }

""";

        /// <summary>
        /// Errors in the script step and on single drives are caught, so the drive pass still runs
        /// and returns what it can.
        /// </summary>
        public static List<CleanupPlan> GetDiskRecords()
        {
            var disks = new List<CleanupPlan>();
            // Lookups use the drive root with '\' and ':' trimmed, so "D:\" looks up "D". If the
            // script fails before the partition list is read, this map stays empty and every
            // volume goes to the catch-all.
            var diskNumberByLetter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            CleanupPlan otherVolumes;
            string systemRoot;

            try
            {
                // The script is passed as Base64 of its UTF-16LE bytes, so its quotes and line
                // breaks need no escaping on the command line.
                var psi = new ProcessStartInfo(
                    StringTable.GetString23(),
                    StringTable.GetString24() +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(DiskScript)))
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using var process = Process.Start(psi)!;
                // ReadToEnd blocks until the process closes its output, so the whole JSON is read
                // before the bounded 20 000 ms wait.
                string json = process.StandardOutput.ReadToEnd();
                process.WaitForExit(20000);

                // Empty or malformed output throws here, and the catch below skips the rest of the
                // script step.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                foreach (var d in Each(root, StringTable.GetString26()))
                {
                    string busType = Str(d, StringTable.GetString28());
                    string mediaType = Str(d, StringTable.GetString27());

                    var disk = new CleanupPlan();
                    disk.SetId(Str(d, StringTable.GetString29()));
                    string friendlyName = Str(d, StringTable.GetString30());
                    // An empty name gets the table's default text instead.
                    disk.SetFriendlyName(!string.IsNullOrEmpty(friendlyName) ? friendlyName : StringTable.GetString21());
                    disk.SetHealth(Str(d, StringTable.GetString31()));
                    // A missing or non-integer size gives a size of 0.
                    disk.SetSize(d.TryGetProperty(StringTable.GetString32(), out var sz) && sz.TryGetInt64(out var n) ? n : 0L);
                    // Bus type is tested first; media type is consulted only when neither bus
                    // value matches, and the table's default is used last.
                    disk.SetCategory(busType.Equals(StringTable.GetString33(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString39()
                        : busType.Equals(StringTable.GetString34(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString38()
                        : mediaType.Equals(StringTable.GetString35(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString35()
                        : mediaType.Equals(StringTable.GetString36(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString37()
                        : StringTable.GetString22());
                    disks.Add(disk);
                }

                foreach (var p in Each(root, StringTable.GetString40()))
                {
                    // A later partition with the same letter overwrites the earlier entry.
                    diskNumberByLetter[Str(p, StringTable.GetString41())] = Str(p, StringTable.GetString42());
                }

                foreach (var rel in Each(root, StringTable.GetString43()))
                {
                    // Counters go to the first disk with a matching id; counters for unknown ids
                    // are dropped.
                    var disk = disks.FirstOrDefault(x => x.GetId() == Str(rel, StringTable.GetString29()));
                    if (disk is null) continue;

                    int? temperature = OptInt(rel, StringTable.GetString44());
                    // A temperature of 0 or below, or a missing one, is stored as null: 0 gives
                    // null, 41 stays 41.
                    disk.SetTemperature(temperature > 0 ? temperature : null);
                    disk.SetWear(OptInt(rel, StringTable.GetString45()));
                    // Hours count only if numeric, within long range and positive; wear is kept as
                    // read, including 0.
                    disk.SetPowerOnHours(rel.TryGetProperty(StringTable.GetString46(), out var h) && h.ValueKind == JsonValueKind.Number && h.TryGetInt64(out long hours) && hours > 0 ? hours : null);
                }
            }
            catch
            {
                // PowerShell indisponible : le partitionnement ci-dessous reste valide.
            }

            // Catch-all container for volumes whose letter maps to no listed disk; it joins the
            // result only if it receives a volume.
            otherVolumes = new CleanupPlan();
            otherVolumes.SetId(StringTable.GetString47());
            otherVolumes.SetFriendlyName(StringTable.GetString48());
            otherVolumes.SetCategory(StringTable.GetString20());

            // A system directory under "C:\" gives "C:"; the table's fallback applies when no root
            // is found.
            systemRoot = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? StringTable.GetString49();

            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                        continue;

                    string root = drive.Name.TrimEnd(new[] { '\\', ':' });

                    var volume = new CleanupOptions();
                    volume.SetDriveLetter(root + StringTable.GetString50());
                    volume.SetVolumeLabel(drive.VolumeLabel);
                    volume.SetFileSystem(drive.DriveFormat);
                    volume.SetTotalSize(drive.TotalSize);
                    volume.SetFreeSpace(drive.AvailableFreeSpace);
                    volume.SetIsSystem((root + StringTable.GetString50()).Equals(systemRoot, StringComparison.OrdinalIgnoreCase));

                    // A missing letter, or a disk number matching no disk id, sends the volume to
                    // the catch-all.
                    var targetContainer = diskNumberByLetter.TryGetValue(root, out string? diskNumber)
                        ? disks.FirstOrDefault(x => x.GetId() == diskNumber)
                        : null;

                    targetContainer ??= otherVolumes;
                    targetContainer.GetVolumes().Add(volume);
                }
                catch
                {
                    // Lecteur déconnecté — ignoré.
                }
            }

            if (otherVolumes.GetVolumes().Count > 0)
            {
                disks.Add(otherVolumes);
            }

            foreach (var disk in disks)
            {
                disk.GetVolumes().Sort((x, y) => string.CompareOrdinal(x.GetDriveLetter(), y.GetDriveLetter()));
            }

            // Disks holding the active (system) volume come first, then the rest by id.
            return disks
                .OrderByDescending(x => x.GetVolumes().Any(f => f.GetIsSystem()))
                .ThenBy(x => x.GetId())
                .ToList();
        }

        /// <summary>
        /// A single object and an array are read the same way; a missing property or any other kind
        /// yields nothing.
        /// </summary>
        private static IEnumerable<JsonElement> Each(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var v)) yield break;
            if (v.ValueKind == JsonValueKind.Array)
                foreach (var e in v.EnumerateArray()) yield return e;
            else if (v.ValueKind == JsonValueKind.Object)
                yield return v;
        }

        /// <summary>
        /// Numbers come back as their JSON text; a missing or JSON-null property gives the table's
        /// default.
        /// </summary>
        private static string Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : StringTable.GetString20();

        /// <summary>
        /// A fractional value or one outside int range gives null.
        /// </summary>
        private static int? OptInt(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : null;
    }
}
