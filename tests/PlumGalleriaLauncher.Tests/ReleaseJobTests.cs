using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PlumGalleriaLauncher.App;
using Xunit;

/// <summary>
/// The release jobs through LauncherEngine as LauncherForm joins them, against the release server
/// stand-in. They share ProductInfo's data folder, so they run one at a time.
/// </summary>
[Collection("release server")]
public sealed class ReleaseJobTests
{
    private readonly ReleaseServerFixture server;

    public ReleaseJobTests(ReleaseServerFixture server)
    {
        this.server = server;
        // Each test starts from an empty data folder, so no marker, partial download or installed
        // copy carries over from the test before.
        LauncherEngine.SafeDeleteDirectory(ProductInfo.DataRoot);
    }

    [Fact]
    public async Task TheManifestIsFetchedAndVerified()
    {
        ReleaseManifest manifest = await Manifest(1);
        // Release N's base is release N-1, so serving release 1 gives a manifest whose base is
        // release-0.
        Assert.Equal("release-1", manifest.release_id);
        Assert.Equal("release-0", manifest.base_release_id);
    }

    [Theory]
    [InlineData("display_version", "9.9.9", typeof(SecurityException), "배포 정보의 전자서명 검증에 실패했습니다.")]
    [InlineData("package_url", "https://launcher.example/downloads/base.zip", typeof(SecurityException), "허용되지 않은 클라이언트 주소입니다.")]
    [InlineData("patch_url", "https://packages.example/downloads/patch.zip", typeof(SecurityException), "허용되지 않은 패치 주소입니다.")]
    [InlineData("shipping_exe_path", "Windows/../../Shipping.exe", typeof(SecurityException), "허용되지 않은 파일 경로입니다.")]
    [InlineData("package_sha256", "not a hash", typeof(InvalidDataException), "SHA-256 정보가 올바르지 않습니다.")]
    [InlineData("patch_bytes", 0, typeof(InvalidDataException), "배포 파일 크기 정보가 올바르지 않습니다.")]
    [InlineData("schema_version", 1, typeof(InvalidDataException), "지원하지 않는 배포 정보입니다.")]
    public async Task AManifestChangedAfterSigningIsRefused(string field, object value, Type refusal, string message)
    {
        var serializer = new JavaScriptSerializer();
        // Round-tripping the manifest through a dictionary lets one field be replaced by its name
        // while every other field, the signature included, stays as it was signed.
        var fields = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(await Manifest(1)));
        fields[field] = value;
        // Record.Exception returns the thrown exception instead of failing the test, so both its
        // exact type and its message can be compared with the row.
        Exception error = Record.Exception(() => LauncherEngine.ParseAndValidateManifest(serializer.Serialize(fields)));
        Assert.IsType(refusal, error);
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task AFreshInstallLeavesTheReleaseAndItsMarker()
    {
        ReleaseManifest manifest = await Manifest(1);
        // The data folder was just wiped, so there is no marker yet and the release cannot count
        // as current.
        Assert.False(LauncherEngine.IsInstalledReleaseCurrent(manifest));
        await Engine().InstallReleaseAsync(manifest, CancellationToken.None);

        Assert.Equal("release-1", File.ReadAllText(ProductInfo.ReleaseMarker));
        // The release is installed from the release-0 package and the release-1 patch, so these
        // texts must match release 1's content.
        Assert.Equal("Lobby: twelve plum paintings under warm light.\n", File.ReadAllText(Gallery("lobby.txt")));
        Assert.Equal("East wing: opening soon.\n", File.ReadAllText(Gallery("east-wing.txt")));
        Assert.True(LauncherEngine.IsInstalledReleaseCurrent(manifest));
        // The folder must be empty, so the finished install has removed both archives and any part
        // files.
        Assert.Empty(Directory.GetFiles(ProductInfo.DownloadRoot));
    }

    [Fact]
    public async Task APatchOnlyUpdateNeverRequestsThePackage()
    {
        await Engine().InstallReleaseAsync(await Manifest(1), CancellationToken.None);
        ReleaseManifest update = await Manifest(2);
        // A copy that was just installed from release 1 matches release 2's base, so the patch
        // alone can be applied.
        Assert.True(LauncherEngine.CanApplyPatchToInstalledBase(update));

        string[] requests = await Requests(() => Engine().InstallReleaseAsync(update, CancellationToken.None));
        // The server prints the host of each GET it answers, so no line with the package host
        // means the package was never downloaded.
        Assert.DoesNotContain(requests, line => line.Contains(ProductInfo.PackageHost));
        Assert.Contains(requests, line => line.Contains("Plum-Galleria-patch-release-2.zip -> 200"));
        Assert.Equal("East wing: porcelain plum blossoms, open now.\n", File.ReadAllText(Gallery("east-wing.txt")));
        Assert.True(LauncherEngine.IsInstalledReleaseCurrent(update));
    }

    [Fact]
    public async Task AnInstalledCopyThatCannotBeMovedAsideIsKept()
    {
        await Engine().InstallReleaseAsync(await Manifest(1), CancellationToken.None);
        // A file where the installed copy would be moved aside makes that move fail.
        File.WriteAllText(Path.Combine(ProductInfo.DataRoot, "Client.previous"), string.Empty);
        ReleaseManifest update = await Manifest(2);

        // The update must fail, yet release 1's east-wing text is still in place and the copy can
        // still start offline, so the old install is left usable.
        await Assert.ThrowsAnyAsync<IOException>(() => Engine().InstallReleaseAsync(update, CancellationToken.None));
        Assert.Equal("East wing: opening soon.\n", File.ReadAllText(Gallery("east-wing.txt")));
        Assert.True(LauncherEngine.CanLaunchInstalledCopyOffline());
    }

    [Fact]
    public async Task AChangedInstalledCopyIsNoPatchBaseAndGetsThePackage()
    {
        await Engine().InstallReleaseAsync(await Manifest(1), CancellationToken.None);
        string shipping = Path.Combine(ProductInfo.ClientRoot, "Windows", "SCLRestaurant002", "Binaries", "Win64", "SCLRestaurant002-Win64-Shipping.exe");
        // Upper-casing the shipping executable changes its content, so it no longer matches the
        // base executable's hash in the manifest.
        File.WriteAllText(shipping, File.ReadAllText(shipping).ToUpperInvariant());
        ReleaseManifest update = await Manifest(2);
        Assert.False(LauncherEngine.CanApplyPatchToInstalledBase(update));

        string[] requests = await Requests(() => Engine().InstallReleaseAsync(update, CancellationToken.None));
        // For release 2 the package is the whole of release 1, so the changed copy is replaced
        // from the package rather than patched.
        Assert.Contains(requests, line => line.Contains("Plum-Galleria-base-release-1.zip -> 200"));
        Assert.True(LauncherEngine.IsInstalledReleaseCurrent(update));
    }

    [Fact]
    public async Task ACancelledDownloadKeepsItsPartAndResumesWithARange()
    {
        ReleaseManifest manifest = await Manifest(1);
        var cancellation = new CancellationTokenSource();
        var engine = new LauncherEngine((title, detail, percent) => { }, progress =>
        {
            // This cancels at the first progress report that falls short of the total, so the
            // first download stops partway through with part of it kept on disk.
            if (progress.Received < progress.Total) cancellation.Cancel();
        });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.InstallReleaseAsync(manifest, cancellation.Token));
        long kept = new FileInfo(Directory.GetFiles(ProductInfo.DownloadRoot, "*.part").Single()).Length;
        // The kept part must be neither empty nor complete, so that resuming it needs a range.
        Assert.InRange(kept, 1, manifest.package_bytes - 1);

        string[] requests = await Requests(() => Engine().InstallReleaseAsync(manifest, CancellationToken.None));
        Assert.Contains(requests, line => line.Contains("Range: bytes=" + kept + "- -> 206"));
        Assert.True(LauncherEngine.IsInstalledReleaseCurrent(manifest));
    }

    [Fact]
    public async Task APackageWhoseHashDiffersIsRefusedAndDeleted()
    {
        ReleaseManifest manifest = await Manifest(1);
        // A hash other than the package's makes the downloaded file fail its check; the engine
        // must then delete it and write no marker.
        manifest.package_sha256 = new string('0', 64);
        await Assert.ThrowsAsync<SecurityException>(() => Engine().InstallReleaseAsync(manifest, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(ProductInfo.DownloadRoot));
        Assert.False(File.Exists(ProductInfo.ReleaseMarker));
    }

    [Fact]
    public async Task AMissingDownloadIsTriedThreeTimesLoggedAndReported()
    {
        ReleaseManifest manifest = await Manifest(1);
        manifest.package_url = "https://" + ProductInfo.PackageHost + "/downloads/missing.zip";
        string[] requests = await Requests(() => Assert.ThrowsAsync<IOException>(() => Engine().InstallReleaseAsync(manifest, CancellationToken.None)));
        // Three 404 lines mean the download was tried three times in all before the error was
        // reported, and the log names the third failure.
        Assert.Equal(3, requests.Count(line => line.Contains("missing.zip -> 404")));
        Assert.Contains("download attempt 3 failed", File.ReadAllText(Path.Combine(ProductInfo.LogRoot, "launcher.log")));
    }

    [Fact]
    public async Task AnInstalledCopyStartsOffline()
    {
        // The data folder was just wiped, so there is nothing to start.
        Assert.False(LauncherEngine.CanLaunchInstalledCopyOffline());
        await Engine().InstallReleaseAsync(await Manifest(1), CancellationToken.None);
        Assert.True(LauncherEngine.CanLaunchInstalledCopyOffline());

        LauncherEngine.LaunchGame();
        string trace = Path.Combine(ProductInfo.ClientRoot, "Windows", "game-started.log");
        // This polls every 100 ms, at most 300 times (about 30 seconds), until the game's trace
        // appears.
        for (int wait = 0; wait < 300 && !File.Exists(trace); wait++) await Task.Delay(100);
        Assert.Contains("game started", File.ReadAllText(trace));
    }

    private async Task<ReleaseManifest> Manifest(int release)
    {
        server.Serve(release);
        return await Engine().GetManifestAsync(CancellationToken.None);
    }

    /// <summary>
    /// The requests that the stand-in answered while the action ran.
    /// </summary>
    private async Task<string[]> Requests(Func<Task> action)
    {
        // The line count taken before the action is skipped afterwards, so earlier tests' requests
        // are left out.
        int before = server.Lines.Length;
        await action();
        return server.Lines.Skip(before).ToArray();
    }

    private static LauncherEngine Engine()
    {
        // The status and progress callbacks do nothing here, since these tests check files and
        // requests instead.
        return new LauncherEngine((title, detail, percent) => { }, progress => { });
    }

    private static string Gallery(string name)
    {
        return Path.Combine(ProductInfo.ClientRoot, "Windows", "SCLRestaurant002", "Content", "Gallery", name);
    }
}
