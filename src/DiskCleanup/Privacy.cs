/*
 * Builds a list of Windows privacy toggles, each with a read lambda and a write lambda over DWORD
 * registry values, mostly under the current user and one under the local machine. Every IsEnabled
 * call reads the registry again instead of caching, and every ApplyChange writes straight away.
 * TryInvoke wraps a boolean call so any exception becomes false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Resources;

namespace DiskCleanup;

/// <summary>
/// Hint and RequiresAdmin are set only on some settings. The others keep their defaults.
/// </summary>
public class PrivacySetting
{
    /// <summary>
    /// Stays at its default value for settings that never call SetHint.
    /// </summary>
    private string hint = StringTable.GetString20();
    private bool requiresAdmin;

    public required string Title { get; init; }
    public required string Description { get; init; }
    public required Func<bool> IsEnabled { get; init; }
    public required Action<bool> ApplyChange { get; init; }

    public string GetHint()
    {
        return hint;
    }

    public void SetHint(string value)
    {
        hint = value;
    }

    public bool GetRequiresAdmin()
    {
        return requiresAdmin;
    }

    public void SetRequiresAdmin(bool value)
    {
        requiresAdmin = value;
    }
}

public static class Privacy
{
    private static readonly string[] subKeyValueNames = new[]
    {
        StringTable.GetString267(),
        StringTable.GetString268(),
        StringTable.GetString269(),
        StringTable.GetString270(),
        StringTable.GetString271(),
        StringTable.GetString272(),
    };

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a 32-bit integer, or
    /// when opening the key throws. A null compared with == 0, == 1 or &lt;= 1 is false, so a
    /// missing value always reads as not enabled.
    /// </summary>
    private static int? ReadDword(RegistryKey root, string subKey, string valueName)
    {
        try
        {
            using RegistryKey key = root.OpenSubKey(subKey);

            if (key?.GetValue(valueName) is int value) return value;
        }
        catch
        { }

        return null;
    }

    /// <summary>
    /// Creates any missing keys on the path; exceptions such as access denied under LocalMachine
    /// are not caught here and reach the caller.
    /// </summary>
    private static void WriteDword(RegistryKey root, string subKey, string valueName, int value)
    {
        using RegistryKey key = root.CreateSubKey(subKey, true);
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// A missing key is skipped by the null check, and a missing value is ignored because
    /// throwOnMissingValue is false.
    /// </summary>
    private static void DeleteValue(RegistryKey root, string subKey, string valueName)
    {
        using RegistryKey key = root.OpenSubKey(subKey, true);
        key?.DeleteValue(valueName, false);
    }

    public static List<PrivacySetting> CreateTweaks()
    {
        // In most toggles, enabling writes 0 and disabling writes 1; the fourth toggle reverses
        // this. The second toggle writes all six names and counts as enabled only when every one
        // of them reads 0. The fifth toggle deletes its value on disable instead of writing 1.
        List<PrivacySetting> tweaks = new List<PrivacySetting>
        {
            new PrivacySetting { Title = StringTable.GetString248(), Description = StringTable.GetString249(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString477(), StringTable.GetString478()) == 0, ApplyChange = enabled => WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString477(), StringTable.GetString478(), enabled ? 0 : 1) },
            new PrivacySetting { Title = StringTable.GetString250(), Description = StringTable.GetString251(), IsEnabled = () => subKeyValueNames.All(name => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString479(), name) == 0), ApplyChange = enabled => { foreach (string name in subKeyValueNames) WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString479(), name, enabled ? 0 : 1); } },
            new PrivacySetting { Title = StringTable.GetString252(), Description = StringTable.GetString253(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString480(), StringTable.GetString481()) == 0, ApplyChange = enabled => WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString480(), StringTable.GetString481(), enabled ? 0 : 1) },
            new PrivacySetting { Title = StringTable.GetString254(), Description = StringTable.GetString255(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString482(), StringTable.GetString483()) == 1, ApplyChange = enabled => WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString482(), StringTable.GetString483(), enabled ? 1 : 0) },
            new PrivacySetting { Title = StringTable.GetString256(), Description = StringTable.GetString257(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString484(), StringTable.GetString485()) == 0, ApplyChange = enabled => { if (enabled) WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString484(), StringTable.GetString485(), 0); else DeleteValue(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString484(), StringTable.GetString485()); } },
        };

        // Enabling writes 1 and disabling deletes the value, so when turned off it reads as null
        // and not enabled.
        PrivacySetting tweak6 = new PrivacySetting { Title = StringTable.GetString258(), Description = StringTable.GetString259(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString486(), StringTable.GetString487()) == 1, ApplyChange = enabled => { if (enabled) WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString486(), StringTable.GetString487(), 1); else DeleteValue(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString486(), StringTable.GetString487()); } };
        tweak6.SetHint(StringTable.GetString260());
        tweaks.Add(tweak6);

        PrivacySetting tweak7 = new PrivacySetting { Title = StringTable.GetString261(), Description = StringTable.GetString262(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString488(), StringTable.GetString489()) == 0, ApplyChange = enabled => WriteDword(Microsoft.Win32.Registry.CurrentUser, StringTable.GetString488(), StringTable.GetString489(), enabled ? 0 : 1) };
        tweak7.SetHint(StringTable.GetString263());
        tweaks.Add(tweak7);

        // Counts as enabled when the value is 0 or 1; it writes 1 when enabling and 3 when
        // disabling. Because it writes under LocalMachine, it is flagged as needing admin rights.
        PrivacySetting tweak8 = new PrivacySetting { Title = StringTable.GetString264(), Description = StringTable.GetString265(), IsEnabled = () => ReadDword(Microsoft.Win32.Registry.LocalMachine, StringTable.GetString490(), StringTable.GetString491()) <= 1, ApplyChange = enabled => WriteDword(Microsoft.Win32.Registry.LocalMachine, StringTable.GetString490(), StringTable.GetString491(), enabled ? 1 : 3) };
        tweak8.SetHint(StringTable.GetString266());
        tweak8.SetRequiresAdmin(true);
        tweaks.Add(tweak8);

        return tweaks;
    }

    /// <summary>
    /// Any exception thrown by the action is reported as false, so a failure cannot be told apart
    /// from a genuine false result.
    /// </summary>
    public static bool TryInvoke(Func<bool> action)
    {
        try { return action(); }
        catch { return false; }
    }
}
