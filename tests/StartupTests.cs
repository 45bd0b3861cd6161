/*
 * Checks that startup entries are rated by program size, for quoted and unquoted commands and for
 * a missing file.
 */
using DiskCleanup;
using Xunit;

namespace Optimiseur.Tests;

public class StartupTests
{
    [Fact]
    public void StartupImpactFollowsTheProgramSize()
    {
        string dir = Directory.CreateTempSubdirectory("impact").FullName;
        try
        {
            // The space in the name forces the quoted form, where the program path ends at the
            // closing quote.
            string big = Path.Combine(dir, "big app.exe");
            // SetLength gives a 60 Mo file, above the 50 Mo threshold for high impact, without
            // writing its bytes.
            using (var f = File.Create(big)) f.SetLength(60L * 1024 * 1024);
            string small = Path.Combine(dir, "small.exe");
            // 1024 bytes is under 5 Mo, so it rates as low impact and formats as 1 Ko.
            File.WriteAllBytes(small, new byte[1024]);

            var (bigText, isBig) = Startup.RateImpact($"\"{big}\" --minimized");
            Assert.True(isBig);
            Assert.Equal("Impact élevé : programme de 60 Mo", bigText);
            Assert.Equal(("Impact faible : programme de 1 Ko", false), Startup.RateImpact($"{small} /background"));
            Assert.Equal(("Impact inconnu : programme introuvable", false), Startup.RateImpact(Path.Combine(dir, "gone.exe")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
