using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using Resources;

namespace DiskCleanup;

/// <summary>
/// One program that Windows starts at logon. Name and the place of its StartupApproved value are
/// fixed at creation; the enabled flag follows SetEnabled.
/// </summary>
public class StartupItem
{
    public required string Name { get; init; }
    public required RegistryKey ApprovedRoot { get; init; }
    public required string ApprovedKey { get; init; }
    public required string ApprovedValue { get; init; }
    private string source = StringTable.GetString20();
    private string command = StringTable.GetString20();
    private bool isSystemWide;
    private string impact = StringTable.GetString20();
    private bool isBig;
    private bool isEnabled = true;

    public string GetSource() => source;
    public void SetSource(string value) => source = value;
    public string GetCommand() => command;
    public void SetCommand(string value) => command = value;
    public bool GetIsSystemWide() => isSystemWide;
    public void SetIsSystemWide(bool value) => isSystemWide = value;
    public string GetImpact() => impact;
    public void SetImpact(string value) => impact = value;
    public bool GetIsBig() => isBig;
    public void SetIsBig(bool value) => isBig = value;
    public bool GetIsEnabled() => isEnabled;
    public void SetIsEnabled(bool value) => isEnabled = value;
}

/// <summary>
/// Lists the Run keys and Startup folders, and switches entries on and off the way Windows' own
/// startup list does: through a StartupApproved value whose first byte is 2 (on) or 3 (off).
/// Nothing is deleted.
/// </summary>
public static class Startup
{
    public static List<StartupItem> List()
    {
        var items = new List<StartupItem>();
        ReadRunKey(items, Registry.CurrentUser, StringTable.GetString293(), StringTable.GetString298(), StringTable.GetString295(), false);
        ReadRunKey(items, Registry.LocalMachine, StringTable.GetString293(), StringTable.GetString299(), StringTable.GetString295(), true);
        ReadRunKey(items, Registry.LocalMachine, StringTable.GetString294(), StringTable.GetString300(), StringTable.GetString296(), true);
        ReadFolder(items, Environment.SpecialFolder.Startup, Registry.CurrentUser, StringTable.GetString301(), false);
        ReadFolder(items, Environment.SpecialFolder.CommonStartup, Registry.LocalMachine, StringTable.GetString302(), true);
        return items;
    }

    private static void ReadRunKey(List<StartupItem> items, RegistryKey root, string subKey, string source, string approvedKey, bool systemWide)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(subKey);
            if (key == null) return;
            foreach (string name in key.GetValueNames())
            {
                // The unnamed default value is not a startup entry.
                if (name.Length == 0 || key.GetValue(name) is not string command) continue;
                items.Add(Create(name, command, source, root, approvedKey, name, systemWide));
            }
        }
        catch { }
    }

    private static void ReadFolder(List<StartupItem> items, Environment.SpecialFolder folder, RegistryKey root, string source, bool systemWide)
    {
        try
        {
            // The default options skip hidden and system files such as desktop.ini.
            foreach (string file in Directory.EnumerateFiles(Environment.GetFolderPath(folder), StringTable.GetString1(), new EnumerationOptions()))
            {
                string command = file.EndsWith(StringTable.GetString309(), StringComparison.OrdinalIgnoreCase) ? ShortcutCommand(file) ?? file : file;
                items.Add(Create(Path.GetFileNameWithoutExtension(file), command, source, root, StringTable.GetString297(), Path.GetFileName(file), systemWide));
            }
        }
        catch { }
    }

    /// <summary>
    /// The target and arguments of a shortcut, read through the shell's scripting object, or null
    /// when it cannot be read.
    /// </summary>
    private static string? ShortcutCommand(string file)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID(StringTable.GetString303())!)!;
            dynamic link = shell.CreateShortcut(file);
            return ((string)link.TargetPath + ' ' + (string)link.Arguments).Trim();
        }
        catch { return null; }
    }

    private static StartupItem Create(string name, string command, string source, RegistryKey root, string approvedKey, string approvedValue, bool systemWide)
    {
        var item = new StartupItem { Name = name, ApprovedRoot = root, ApprovedKey = approvedKey, ApprovedValue = approvedValue };
        item.SetCommand(command);
        item.SetSource(source);
        item.SetIsSystemWide(systemWide);
        var (impact, big) = RateImpact(command);
        item.SetImpact(impact);
        item.SetIsBig(big);
        try
        {
            using RegistryKey? key = root.OpenSubKey(approvedKey);
            // No value means enabled.
            item.SetIsEnabled(!(key?.GetValue(approvedValue) is byte[] data && data.Length > 0 && data[0] == 3));
        }
        catch { }
        return item;
    }

    /// <summary>
    /// Rates an entry by the size of the program file its command starts: 50 Mo or more is heavy,
    /// 5 Mo or more moderate. A file that cannot be found gives the unknown text.
    /// </summary>
    public static (string Impact, bool IsBig) RateImpact(string command)
    {
        string text = Environment.ExpandEnvironmentVariables(command.Trim());
        string program;
        if (text.StartsWith('"'))
        {
            int end = text.IndexOf('"', 1);
            program = end > 0 ? text[1..end] : text[1..];
        }
        else
        {
            int exe = text.IndexOf(StringTable.GetString304(), StringComparison.OrdinalIgnoreCase);
            int space = text.IndexOf(' ');
            program = exe >= 0 ? text[..(exe + 4)] : space >= 0 ? text[..space] : text;
        }

        long size;
        try
        {
            var file = new FileInfo(program);
            if (!file.Exists) return (StringTable.GetString308(), false);
            size = file.Length;
        }
        catch { return (StringTable.GetString308(), false); }

        bool big = size >= 50L * 1024 * 1024;
        string prefix = big ? StringTable.GetString305() : size >= 5L * 1024 * 1024 ? StringTable.GetString306() : StringTable.GetString307();
        return (prefix + Format.FormatBytes(size), big);
    }

    /// <summary>
    /// Writes the entry's StartupApproved value: 2 when enabled; 3 when disabled, followed by the
    /// time of the change as Windows records it. Returns false when the write fails.
    /// </summary>
    public static bool SetEnabled(StartupItem item, bool enabled)
    {
        try
        {
            var data = new byte[12];
            data[0] = enabled ? (byte)2 : (byte)3;
            if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
            using RegistryKey key = item.ApprovedRoot.CreateSubKey(item.ApprovedKey, true);
            key.SetValue(item.ApprovedValue, data, RegistryValueKind.Binary);
            item.SetIsEnabled(enabled);
            return true;
        }
        catch { return false; }
    }

    public static bool IsAdmin()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }
}
