/*
 * Holds the launcher's fixed settings and derives its client, download, log and installed-release
 * paths from one data root under the user's local application data folder.
 */
using System;
using System.IO;

internal static class ProductInfo
{
    internal const string DisplayName = "Plum Galleria";
    internal const string DisplayBrand = "PLUM GALLERIA with Evlavo";
    internal const string LauncherVersion = "2.0.1";
    internal const string ManifestUrl = "https://launcher.example/downloads/plum-galleria-release-v2.json";
    internal const string DeliveryHost = "launcher.example";
    internal const string PackageHost = "packages.example";
    internal const string PublicKeyResource = "PlumGalleria.Security.ReleasePublicKey.xml";
    internal const string HeroResource = "PlumGalleria.Assets.Hero.png";

    /// <summary>
    /// Builds the executable path under the Windows subfolder of the client root it is given rather
    /// than ClientRoot, so callers can point it at any install folder.
    /// </summary>
    internal static string GameExecutable(string clientRoot)
    {
        return Path.Combine(clientRoot, "Windows", "SCLRestaurant002.exe");
    }

    /// <summary>
    /// Static initializers run in textual order, so DataRoot must stay above the fields that
    /// combine it, or they would see it still null.
    /// </summary>
    internal static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plum Galleria");
    internal static readonly string ClientRoot = Path.Combine(DataRoot, "Client");
    internal static readonly string DownloadRoot = Path.Combine(DataRoot, "Downloads");
    internal static readonly string LogRoot = Path.Combine(DataRoot, "Logs");
    internal static readonly string ReleaseMarker = Path.Combine(DataRoot, "installed-release.txt");
}
