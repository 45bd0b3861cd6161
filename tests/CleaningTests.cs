/*
 * Checks cleanup rules against real files in a per-instance temporary folder, which is deleted
 * with its contents on disposal. Measuring should count only old files that match the pattern,
 * cleaning should remove those files and the folders left empty, and the default rule list should
 * have a fixed shape.
 */
using DiskCleanup;
using Xunit;

namespace Optimiseur.Tests;

public class CleaningTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("clean").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Writes a zero-filled file and creates its folders. When old is set, the file is backdated
    /// two days, past the rule's one-day minimum age.
    /// </summary>
    private string Write(string relative, int bytes, bool old)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (old) File.SetLastWriteTime(path, DateTime.Now.AddDays(-2));
        return path;
    }

    private CleanupRule Rule(bool recurse)
    {
        var rule = new CleanupRule { DisplayName = "t", Description = "t" };
        // The second path does not exist, and the test expects it to be skipped.
        rule.SetPathsProvider(() => new[] { root, Path.Combine(root, "missing") });
        rule.SetSearchPattern("*.tmp");
        rule.SetMinimumAge(TimeSpan.FromDays(1));
        rule.SetRecurseSubdirectories(recurse);
        rule.SetCleanEmptyDirectories(true);
        return rule;
    }

    [Fact]
    public void MeasureCountsOnlyOldMatchingFilesAndCleanDeletesThem()
    {
        Write("old.tmp", 100, old: true);
        string readOnly = Write("locked.tmp", 20, old: true);
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        string recent = Write("new.tmp", 1000, old: false);
        string other = Write("old.log", 1000, old: true);
        Write(Path.Combine("sub", "deep", "nested.tmp"), 7, old: true);

        // Without recursion, old.tmp and locked.tmp give 100 + 20 = 120 bytes in 2 files. new.tmp
        // is too young and old.log misses the pattern.
        var flat = Rule(recurse: false);
        CleanupService.MeasureTarget(flat);
        Assert.Equal((120L, 2L), (flat.GetTotalSize(), flat.GetItemCount()));

        // Recursion adds nested.tmp, for 127 bytes in 3 files.
        var deep = Rule(recurse: true);
        CleanupService.MeasureTarget(deep);
        Assert.Equal((127L, 3L), (deep.GetTotalSize(), deep.GetItemCount()));

        // Even the read-only file is expected to be deleted, along with both empty folder levels
        // under sub.
        var result = CleanupService.CleanTarget(deep);
        Assert.Equal(new CleanupResult(127, 3, 0), result);
        Assert.False(File.Exists(readOnly));
        Assert.True(File.Exists(recent) && File.Exists(other));
        Assert.False(Directory.Exists(Path.Combine(root, "sub")));
    }

    [Fact]
    public void DefaultRulesAreSixWithBrowserAndRecycleBinOff()
    {
        var rules = CleanupService.GetDefaultRules();
        Assert.Equal(new[] { true, true, true, true, false, false }, rules.Select(r => r.GetIsEnabled()));
        Assert.True(rules[5].GetUsesRecycleBin());
        Assert.Equal(TimeSpan.FromHours(24), rules[0].GetMinimumAge());
        Assert.NotEmpty(rules[1].GetPathsProvider()());
    }
}
