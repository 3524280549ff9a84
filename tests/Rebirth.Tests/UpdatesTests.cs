/*
 * Checks the update path: a newer release from the stub client is installed once and then reused,
 * a download with a bad checksum is refused, Validate rejects releases that fail a single field
 * check, Extract rejects entries that climb out of the target folder, and Installed prefers a
 * version folder only once it is marked complete. Tests that touch the shared versions folder
 * clear it before they start.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

public class UpdatesTests
{
    /// <summary>
    /// Printing $PSScriptRoot lets the log show which client folder actually ran.
    /// </summary>
    private const string Plays = "Write-Output \"client in $PSScriptRoot\"\nWrite-Output 'REBIRTH_CLIENT login-screen-ready'\nWrite-Output 'REBIRTH_CLIENT exited'\n";

    [Fact]
    public void InstallsANewerReleaseOnceAndOpensIt()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Session.Copy(Path.Combine(Session.Repo(), "stubs", "client"), Path.Combine(root, "client"));
        Session.ClearVersions();
        // The second start must reuse 1.1.0 from the versions folder and, like the first, log no
        // update-check error.
        for (int start = 0; start < 2; start++)
        {
            using (var session = new Session(root))
                Assert.True(session.Ended());
            string log = File.ReadAllText(Session.Log);
            Assert.Contains("Rebirth client 1.1.0 in " + Path.Combine(Session.Versions, "1.1.0"), log);
            Assert.DoesNotContain("Update check", log);
        }
        Assert.True(File.Exists(Path.Combine(Session.Versions, "1.1.0", ".complete")));
    }

    [Fact]
    public void RefusesADownloadWhoseChecksumDoesNotMatch()
    {
        string zip = Path.Combine(Session.Repo(), ".build", "rebirth-1.1.0.zip");
        byte[] served = File.ReadAllBytes(zip);
        string root = Session.Client(Plays, "1.0.0");
        Session.ClearVersions();
        try
        {
            // Zero bytes of the same length keep the size right but break the checksum; the
            // finally block restores the real zip.
            File.WriteAllBytes(zip, new byte[served.Length]);
            using (var session = new Session(root))
                Assert.True(session.Ended());
        }
        finally { File.WriteAllBytes(zip, served); }
        string log = File.ReadAllText(Session.Log);
        Assert.Contains("Update check: Update checksum did not match.", log);
        // After the refused download the launcher must still run the installed 1.0.0 client.
        Assert.Contains("client in " + Path.Combine(root, "client"), log);
        Assert.Empty(Directory.GetFileSystemEntries(Session.Versions));
    }

    [Theory]
    [InlineData("url", "https://launcher-updates.example.net/downloads/desktop/rebirth.zip")]
    [InlineData("url", "http://launcher-updates.example/downloads/desktop/rebirth.zip")]
    [InlineData("url", "https://launcher-updates.example:8443/downloads/desktop/rebirth.zip")]
    [InlineData("url", "https://launcher-updates.example/downloads/desktop/rebirth.zip?from=mirror")]
    [InlineData("sha256", "not-a-sha256")]
    [InlineData("size", 0L)]
    [InlineData("size", 1073741825L)]
    [InlineData("version", "1.02.0")]
    [InlineData("minimumLauncher", "99.0")]
    public void ValidateRefusesAReleaseThatFailsACheck(string field, object value)
    {
        var release = new Release
        {
            version = "1.2.0",
            url = "https://launcher-updates.example/downloads/desktop/rebirth.zip",
            sha256 = new string('a', 64),
            size = 10,
            minimumLauncher = "1.0.0"
        };
        Updates.Validate(release);
        // Sizes are given as long so the boxed value matches the property type; 1073741825 is 2^30
        // + 1 bytes.
        typeof(Release).GetProperty(field).SetValue(release, value);
        Assert.Throws<InvalidDataException>(() => Updates.Validate(release));
    }

    [Fact]
    public void ExtractRefusesAnEntryThatClimbsOut()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), archive = folder + ".zip";
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            zip.CreateEntry("../escaped.txt");
        Assert.Throws<InvalidDataException>(() => Updates.Extract(archive, folder));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "escaped.txt")));
    }

    [Fact]
    public void InstalledPassesOverANewerVersionUntilItIsComplete()
    {
        string root = Session.Client(Plays, "1.0.0"), newer = Path.Combine(Session.Versions, "2.0.0");
        Session.ClearVersions();
        // The copied 2.0.0 folder has no .complete marker yet, so Installed must still return the
        // client under root.
        Session.Copy(Path.Combine(root, "client"), newer);
        Assert.Equal(Path.Combine(root, "client"), Updates.Installed(root));
        File.WriteAllText(Path.Combine(newer, ".complete"), "");
        Assert.Equal(newer, Updates.Installed(root));
    }
}
