using System.IO;
using Resources;

namespace DiskCleanup;

public static partial class CleanupService
{
    /// <summary>
    /// Windows' own temporary folder, the error reports of the machine and of the user, and the
    /// user's crash dumps.
    /// </summary>
    private static IEnumerable<string> EnumerateExtraPaths()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.GetString310());
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString311());
        yield return Path.Combine(Local, StringTable.GetString311());
        yield return Path.Combine(Local, StringTable.GetString312());
    }
}
