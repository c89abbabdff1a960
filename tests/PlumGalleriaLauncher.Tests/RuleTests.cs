/*
 * Checks LauncherEngine's path and archive rules directly, without the server, in a fresh temp
 * folder with a Client subfolder that each test gets and Dispose removes. CombineSafe must refuse
 * rooted, drive-relative, dot-segment, doubled-slash and empty paths, and must place a plain
 * nested path under the root. Base extraction must refuse an entry that leaves the destination and
 * must not overwrite an existing file, while patch extraction overwrites it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using PlumGalleriaLauncher.App;
using Xunit;

public sealed class RuleTests : IDisposable
{
    private readonly string temp = Path.Combine(Path.GetTempPath(), "plum-galleria-rules-" + Guid.NewGuid().ToString("N"));

    public RuleTests()
    {
        Directory.CreateDirectory(Path.Combine(temp, "Client"));
    }

    public void Dispose()
    {
        Directory.Delete(temp, true);
    }

    [Theory]
    [InlineData("/Windows/SCLRestaurant002.exe")]
    [InlineData("Windows/../../SCLRestaurant002.exe")]
    [InlineData("Windows/./SCLRestaurant002.exe")]
    [InlineData("C:SCLRestaurant002.exe")]
    [InlineData("Windows//SCLRestaurant002.exe")]
    [InlineData("")]
    public void CombineSafeRefusesUnsafeRelativePaths(string path)
    {
        Assert.Throws<SecurityException>(() => LauncherEngine.CombineSafe(temp, path));
    }

    [Fact]
    public void CombineSafeKeepsANestedPathInsideTheRoot()
    {
        Assert.Equal(Path.Combine(temp, "Windows", "Binaries", "Shipping.exe"), LauncherEngine.CombineSafe(temp, "Windows/Binaries/Shipping.exe"));
    }

    [Fact]
    public void ExtractionRefusesAnEntryOutsideTheDestination()
    {
        string archive = Zip("../escaped.txt", "outside");
        Assert.Throws<SecurityException>(() => LauncherEngine.ExtractArchiveSafely(archive, Path.Combine(temp, "Client"), CancellationToken.None));
        // Besides throwing, the call must have written nothing: no file may appear one level above
        // Client.
        Assert.False(File.Exists(Path.Combine(temp, "escaped.txt")));
    }

    [Fact]
    public void BaseExtractionRefusesToOverwriteWhilePatchExtractionOverwrites()
    {
        string existing = Path.Combine(temp, "Client", "Windows", "lobby.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(existing));
        File.WriteAllText(existing, "installed");
        string archive = Zip("Windows/lobby.txt", "patched");

        Assert.Throws<IOException>(() => LauncherEngine.ExtractArchiveSafely(archive, Path.Combine(temp, "Client"), CancellationToken.None));
        // The refused base extraction must leave the installed text unchanged before the patch
        // extraction runs.
        Assert.Equal("installed", File.ReadAllText(existing));
        LauncherEngine.ExtractPatchArchiveSafely(archive, Path.Combine(temp, "Client"), CancellationToken.None);
        Assert.Equal("patched", File.ReadAllText(existing));
    }

    private string Zip(string entryName, string text)
    {
        // Each call writes the same archive.zip, replacing the one before, with exactly one entry.
        string path = Path.Combine(temp, "archive.zip");
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            writer.Write(text);
        return path;
    }
}
