/*
 * Defines cleanup rules and scans or deletes the files they select, reporting totals as
 * value-equal result objects. GetDefaultRules builds the preset list, and each rule supplies its
 * root folders through a path provider invoked at call time, along with pattern, recursion and
 * minimum-age filters. MeasureTarget stores a rule's size and item count. CleanTarget deletes the
 * matching files, optionally prunes empty subfolders, and returns a CleanupResult; both methods
 * select files through EnumerateFiles. For the recycle-bin rule both go through shell32 instead,
 * and CleanTarget reports the totals stored by the last MeasureTarget call, so measuring must come
 * first.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ComponentModel;
using System.Data;
using Resources;

namespace DiskCleanup
{
// Cibles de nettoyage
public class CleanupRule
{
    /// <summary>
    /// Required init-only members: every object initializer must set both, as GetDefaultRules does.
    /// </summary>
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Rules start enabled; GetDefaultRules turns off the browser and recycle-bin presets.
    /// </summary>
    private bool   _IsEnabled              = true;
    /// <summary>
    /// Invoked afresh on each measure or clean, so paths are resolved at call time; the default
    /// yields no roots, so the rule matches nothing.
    /// </summary>
    private Func<IEnumerable<string>> _PathsProvider
                                           = () => Array.Empty<string>();
    private string _SearchPattern          = StringTable.GetString1();
    private bool   _RecurseSubdirectories  = true;
    /// <summary>
    /// Zero disables the age filter in EnumerateFiles; a positive value keeps only files last
    /// written before now minus this span.
    /// </summary>
    private TimeSpan _MinimumAge           = TimeSpan.Zero;
    private bool   _CleanEmptyDirectories;
    /// <summary>
    /// When set, the path provider, pattern and filters are ignored and the shell recycle bin is
    /// queried and emptied instead.
    /// </summary>
    private bool   _UsesRecycleBin;
    /// <summary>
    /// Written by MeasureTarget and read back by CleanTarget for recycle-bin rules.
    /// </summary>
    private long   _TotalSize;
    private long   _ItemCount;

    public bool GetIsEnabled()                              => _IsEnabled;
    public void SetIsEnabled(bool value)                    => _IsEnabled = value;
    public Func<IEnumerable<string>> GetPathsProvider()     => _PathsProvider;
    public void SetPathsProvider(Func<IEnumerable<string>> value) => _PathsProvider = value;
    public string GetSearchPattern()                        => _SearchPattern;
    public void SetSearchPattern(string value)              => _SearchPattern = value;
    public bool GetRecurseSubdirectories()                  => _RecurseSubdirectories;
    public void SetRecurseSubdirectories(bool value)        => _RecurseSubdirectories = value;
    public TimeSpan GetMinimumAge()                         => _MinimumAge;
    public void SetMinimumAge(TimeSpan value)               => _MinimumAge = value;
    public bool GetCleanEmptyDirectories()                  => _CleanEmptyDirectories;
    public void SetCleanEmptyDirectories(bool value)        => _CleanEmptyDirectories = value;
    public bool GetUsesRecycleBin()                         => _UsesRecycleBin;
    public void SetUsesRecycleBin(bool value)               => _UsesRecycleBin = value;
    public long GetTotalSize()                              => _TotalSize;
    public void SetTotalSize(long value)                    => _TotalSize = value;
    public long GetItemCount()                              => _ItemCount;
    public void SetItemCount(long value)                    => _ItemCount = value;
}

/// <summary>
/// Holds totals from one clean and compares by value: two results are equal when their ResultType
/// and all three counters match.
/// </summary>
public class CleanupResult : IEquatable<CleanupResult>
{
    private long _BytesFreed;
    private long _FilesDeleted;
    private long _Failures;

    public CleanupResult(long bytes, long files, long errors)
        => (_BytesFreed, _FilesDeleted, _Failures) = (bytes, files, errors);

    /// <summary>
    /// Copy constructor used by Clone; protected so derived types can copy the base counters.
    /// </summary>
    protected CleanupResult(CleanupResult original)
        => (_BytesFreed, _FilesDeleted, _Failures) = (original._BytesFreed, original._FilesDeleted, original._Failures);

    /// <summary>
    /// Part of equality and hashing, so a derived type overriding this never equals a base instance
    /// with the same counters.
    /// </summary>
    protected virtual Type ResultType => typeof(CleanupResult);

    public long GetBytesFreed()               => _BytesFreed;
    public void SetBytesFreed(long value)     => _BytesFreed = value;
    public long GetFilesDeleted()             => _FilesDeleted;
    public void SetFilesDeleted(long value)   => _FilesDeleted = value;
    public long GetFailures()                 => _Failures;
    public void SetFailures(long value)       => _Failures = value;

    /// <summary>
    /// Writes two table strings, then the fields from AppendFields, then a space only when fields
    /// were written, and finally a closing brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.GetString2());
        builder.Append(StringTable.GetString3());
        if (AppendFields(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool AppendFields(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack if
        // formatting recurses deeply through overrides.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString4());
        builder.Append(GetBytesFreed().ToString());
        builder.Append(StringTable.GetString5());
        builder.Append(GetFilesDeleted().ToString());
        builder.Append(StringTable.GetString6());
        builder.Append(GetFailures().ToString());
        return true;
    }

    /// <summary>
    /// The reference check makes two nulls equal; otherwise a null left operand is unequal to
    /// anything.
    /// </summary>
    public static bool operator ==(CleanupResult? left, CleanupResult? right)
        => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public static bool operator !=(CleanupResult? left, CleanupResult? right)
        => !(left == right);

    /// <summary>
    /// Starts from the ResultType hash and folds in each counter by multiply-add, using the same
    /// fields Equals compares so equal results hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var longComparer = EqualityComparer<long>.Default;
        int hash = EqualityComparer<Type>.Default.GetHashCode(ResultType);
        hash = hash * -1521134295 + longComparer.GetHashCode(_BytesFreed);
        hash = hash * -1521134295 + longComparer.GetHashCode(_FilesDeleted);
        hash = hash * -1521134295 + longComparer.GetHashCode(_Failures);
        return hash;
    }

    public override bool Equals(object? obj) => Equals(obj as CleanupResult);

    public virtual bool Equals(CleanupResult? other)
        => ReferenceEquals(this, other)
           || (other is not null
               && ResultType == other.ResultType
               && _BytesFreed == other._BytesFreed
               && _FilesDeleted == other._FilesDeleted
               && _Failures == other._Failures);

    /// <summary>
    /// Returns a separate instance; changing the clone's counters leaves this one untouched.
    /// </summary>
    public virtual CleanupResult Clone() => new CleanupResult(this);

    /// <summary>
    /// Allows var (bytes, files, errors) = result.
    /// </summary>
    public void Deconstruct(out long bytes, out long files, out long errors)
    {
        bytes  = GetBytesFreed();
        files  = GetFilesDeleted();
        errors = GetFailures();
    }
}

public static partial class CleanupService
{
    /// <summary>
    /// Resolved once when the class initializes, for the current user.
    /// </summary>
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Returns a new list on each call, so callers can toggle or edit rules without affecting later
    /// calls.
    /// </summary>
    public static List<CleanupRule> GetDefaultRules()
    {
        var list = new List<CleanupRule>();

        var temp = new CleanupRule
        {
            DisplayName = StringTable.GetString7(),
            Description = StringTable.GetString8(),
        };
        temp.SetPathsProvider(() => new[] { System.IO.Path.GetTempPath() });
        // Only files untouched for a day are taken from the temp folder, so recently written temp
        // files are kept.
        temp.SetMinimumAge(TimeSpan.FromHours(24));
        temp.SetCleanEmptyDirectories(true);
        list.Add(temp);

        var extra = new CleanupRule
        {
            DisplayName = StringTable.GetString9(),
            Description = StringTable.GetString10(),
        };
        // Passed as a method group, so the extra paths are enumerated each time the rule is
        // measured or cleaned.
        extra.SetPathsProvider(EnumerateExtraPaths);
        list.Add(extra);

        var cache = new CleanupRule
        {
            DisplayName = StringTable.GetString11(),
            Description = StringTable.GetString12(),
        };
        cache.SetPathsProvider(() => new[] { System.IO.Path.Combine(Local, StringTable.GetString385()) });
        cache.SetSearchPattern(StringTable.GetString13());
        // Only files directly in the cache folder match; subfolders are not scanned.
        cache.SetRecurseSubdirectories(false);
        list.Add(cache);

        var appData = new CleanupRule
        {
            DisplayName = StringTable.GetString14(),
            Description = StringTable.GetString15(),
        };
        appData.SetPathsProvider(() => new[] {
            System.IO.Path.Combine(Local, StringTable.GetString386()),
            System.IO.Path.Combine(Local, StringTable.GetString387()),
        });
        appData.SetCleanEmptyDirectories(true);
        list.Add(appData);

        var browser = new CleanupRule
        {
            DisplayName = StringTable.GetString16(),
            Description = StringTable.GetString17(),
        };
        browser.SetPathsProvider(() => new[] {
            System.IO.Path.Combine(Local, StringTable.GetString388()),
            System.IO.Path.Combine(Local, StringTable.GetString389()),
            System.IO.Path.Combine(Local, StringTable.GetString390()),
            System.IO.Path.Combine(Local, StringTable.GetString391()),
            System.IO.Path.Combine(Local, StringTable.GetString392()),
            System.IO.Path.Combine(Local, StringTable.GetString393()),
        });
        // Starts disabled; MeasureTarget and CleanTarget do not check this flag themselves, so
        // callers must filter on it.
        browser.SetIsEnabled(false);
        list.Add(browser);

        var recycleBin = new CleanupRule
        {
            DisplayName = StringTable.GetString18(),
            Description = StringTable.GetString19(),
        };
        // No path provider is set; this flag alone routes measure and clean to the shell
        // functions.
        recycleBin.SetUsesRecycleBin(true);
        recycleBin.SetIsEnabled(false);
        list.Add(recycleBin);

        return list;
    }

    /// <summary>
    /// Combined in CleanTarget so the bin is emptied with no confirmation dialog, progress window
    /// or sound.
    /// </summary>
    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI   = 0x00000002;
    private const uint SHERB_NOSOUND        = 0x00000004;

    /// <summary>
    /// Sequential layout follows the native structure; StructSize must hold the marshalled size
    /// before the query call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RecycleBinInfo { public int StructSize; public long TotalBytes; public long ItemCount; }

    /// <summary>
    /// A null root queries the bins of all drives; a zero return means success.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref RecycleBinInfo info);

    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);

    /// <summary>
    /// Stores size and count on the rule. For recycle-bin rules, a failed query leaves the previous
    /// values in place. Otherwise it sums Length over EnumerateFiles, and a file whose length
    /// cannot be read, such as one removed mid-scan, is neither sized nor counted.
    /// </summary>
    public static void MeasureTarget(CleanupRule t)
    {
        if (t.GetUsesRecycleBin())
        {
            var info = new RecycleBinInfo { StructSize = Marshal.SizeOf<RecycleBinInfo>() };
            if (SHQueryRecycleBin(null, ref info) == 0)
            {
                t.SetTotalSize(info.TotalBytes);
                t.SetItemCount(info.ItemCount);
            }
            return;
        }
        long b = 0, f = 0;
        foreach (var fi in EnumerateFiles(t))
        {
            try { b += fi.Length; f++; } catch { }
        }
        t.SetTotalSize(b);
        t.SetItemCount(f);
    }

    /// <summary>
    /// Deletes the rule's files and returns what was freed; exceptions are caught per file and
    /// counted as failures, so one undeletable file does not stop the rest.
    /// </summary>
    public static CleanupResult CleanTarget(CleanupRule t)
    {
        if (t.GetUsesRecycleBin())
        {
            // These totals come from the last MeasureTarget call, and both are zero if it never
            // ran. Example: 500 bytes measured in 3 items gives (500, 3, 0) on success and (0, 0,
            // 3) on failure.
            long szToClean = t.GetTotalSize();
            long fcToClean = t.GetItemCount();
            bool ok = SHEmptyRecycleBin(IntPtr.Zero, null,
                SHERB_NOCONFIRMATION
| SHERB_NOPROGRESSUI
| SHERB_NOSOUND
            ) == 0;
            return new CleanupResult(ok ? szToClean : 0L, ok ? fcToClean : 0L, ok ? 0L : fcToClean);
        }

        long bytes = 0, files = 0, errors = 0;
        // ToList fixes the file set before any deletion, so the lazy enumeration is not walking
        // directories while they change.
        foreach (var fi in EnumerateFiles(t).ToList())
        {
            try
            {
                // Size is captured before deleting and added to the totals only once Delete
                // succeeds.
                long sz = fi.Length;
                // Deleting a read-only file throws, so the attribute is cleared first.
                if (fi.IsReadOnly) fi.IsReadOnly = false;
                fi.Delete();
                bytes += sz; files++;
            }
            catch { errors++; }
        }

        // Dossiers vides
        if (t.GetCleanEmptyDirectories())
        {
            // The provider is invoked again here, without the Distinct applied in EnumerateFiles.
            foreach (var root in t.GetPathsProvider().Invoke())
            {
                if (System.IO.Directory.Exists(root))
                {
                    try
                    {
                        // EnumerateDirectories never returns the root itself, so only subfolders
                        // can be removed; reparse points are skipped so linked folders are not
                        // followed.
                        var dirs = System.IO.Directory
                            .EnumerateDirectories(root, StringTable.GetString1(), new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                            .OrderByDescending(d => d.Length); // éléments terminaux en premier
                        // Longest paths come first, so a child is tried before its parent:
                        // root\a\b is removed before root\a is checked, letting a chain of empty
                        // folders go in one pass.
                        foreach (var d in dirs.ToList())
                        {
                            try

                            {
                                // A folder is deleted only when it has no entries; any exception
                                // from the check or the delete is ignored and the next folder is
                                // tried.
                                if (!System.IO.Directory.EnumerateFileSystemEntries(d).Any())
                                    System.IO.Directory.Delete(d);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        // Removed empty folders are not counted in any total.
        return new CleanupResult(bytes, files, errors);
    }

    /// <summary>
    /// Lazily yields files under each distinct root, compared case-insensitively, that match the
    /// pattern and the age filter; missing roots are skipped. The options exclude system files,
    /// reparse points and inaccessible entries.
    /// </summary>
    private static IEnumerable<System.IO.FileInfo> EnumerateFiles(CleanupRule t)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = t.GetRecurseSubdirectories(),
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        };
        // Computed once per enumeration in local time, like LastWriteTime. Example: a minimum age
        // of 24 hours at 12:00 gives a cutoff of 12:00 the previous day, so a file written at
        // 09:00 today is skipped.
        var cutoff = DateTime.Now - t.GetMinimumAge();

        foreach (var root in t.GetPathsProvider().Invoke().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!System.IO.Directory.Exists(root))
                continue;

            IEnumerable<string> paths;
            try
            {
                // A root whose enumeration cannot start is skipped and the next root is tried.
                paths = System.IO.Directory.EnumerateFiles(root, t.GetSearchPattern(), options);
            }
            catch
            {
                continue;
            }

            foreach (var path in paths)
            {
                System.IO.FileInfo? fileInfo = null;
                try
                {
                    fileInfo = new System.IO.FileInfo(path);
                    // A zero age skips the date check; a file whose info throws is dropped the
                    // same way as a too-recent one.
                    if (t.GetMinimumAge() > TimeSpan.Zero && fileInfo.LastWriteTime > cutoff)
                        fileInfo = null;
                }
                catch
                {
                }
                if (fileInfo == null)
                    continue;
                yield return fileInfo;
            }
        }
    }
}

/// <summary>
/// Plain mutable holder; its three strings start from the same table entry and its numbers start at
/// zero.
/// </summary>
public class CleanupOptions
{
    private string _DriveLetter  = StringTable.GetString20();
    private string _VolumeLabel  = StringTable.GetString20();
    private string _FileSystem   = StringTable.GetString20();
    private long   _TotalSize;
    private long   _FreeSpace;
    private bool   _IsSystem;

    public string GetDriveLetter()             => _DriveLetter;
    public void SetDriveLetter(string value)   => _DriveLetter = value;
    public string GetVolumeLabel()             => _VolumeLabel;
    public void SetVolumeLabel(string value)   => _VolumeLabel = value;
    public string GetFileSystem()              => _FileSystem;
    public void SetFileSystem(string value)    => _FileSystem = value;
    public long GetTotalSize()                 => _TotalSize;
    public void SetTotalSize(long value)       => _TotalSize = value;
    public long GetFreeSpace()                 => _FreeSpace;
    public void SetFreeSpace(long value)       => _FreeSpace = value;
    public bool GetIsSystem()                  => _IsSystem;
    public void SetIsSystem(bool value)        => _IsSystem = value;
}

/// <summary>
/// Plain mutable holder that also owns a list of CleanupOptions.
/// </summary>
public class CleanupPlan
{
    private string _Id           = StringTable.GetString20();
    private string _FriendlyName = StringTable.GetString21();
    private string _Category     = StringTable.GetString22();
    private string _Health       = StringTable.GetString20();
    private long   _Size;
    private int?   _Temperature;
    private int?   _Wear;
    private long?  _PowerOnHours;
    /// <summary>
    /// Readonly reference exposed directly by GetVolumes, so callers add and remove entries on the
    /// plan's own list.
    /// </summary>
    private readonly List<CleanupOptions> _Volumes = new List<CleanupOptions>();

    public string GetId()                      => _Id;
    public void SetId(string value)            => _Id = value;
    public string GetFriendlyName()            => _FriendlyName;
    public void SetFriendlyName(string value)  => _FriendlyName = value;
    public string GetCategory()                => _Category;
    public void SetCategory(string value)      => _Category = value;
    public string GetHealth()                  => _Health;
    public void SetHealth(string value)        => _Health = value;
    public long GetSize()                      => _Size;
    public void SetSize(long value)            => _Size = value;
    public int? GetTemperature()               => _Temperature;
    public void SetTemperature(int? value)     => _Temperature = value;
    public int? GetWear()                      => _Wear;
    public void SetWear(int? value)            => _Wear = value;
    public long? GetPowerOnHours()             => _PowerOnHours;
    public void SetPowerOnHours(long? value)   => _PowerOnHours = value;
    public List<CleanupOptions> GetVolumes()   => _Volumes;
}
}
