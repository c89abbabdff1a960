/*
 * Models a release manifest whose snake_case properties mirror its fields, and renders them as a
 * fixed newline-joined text that leaves out the signature. DownloadProgress carries transfer
 * counters.
 */
using System;
using System.Globalization;
using System.IO;

internal sealed class ReleaseManifest
{
    public int schema_version { get; set; }
    public string release_id { get; set; }
    public string display_version { get; set; }
    public string package_url { get; set; }
    public long package_bytes { get; set; }
    public string package_sha256 { get; set; }
    public string base_release_id { get; set; }
    public long base_root_exe_bytes { get; set; }
    public string base_root_exe_sha256 { get; set; }
    public long base_shipping_exe_bytes { get; set; }
    public string base_shipping_exe_sha256 { get; set; }
    public string patch_url { get; set; }
    public long patch_bytes { get; set; }
    public string patch_sha256 { get; set; }
    public string root_exe_path { get; set; }
    public long root_exe_bytes { get; set; }
    public string root_exe_sha256 { get; set; }
    public string shipping_exe_path { get; set; }
    public long shipping_exe_bytes { get; set; }
    public string shipping_exe_sha256 { get; set; }
    public string signature { get; set; }

    /// <summary>
    /// Joins twenty values in a fixed order with \n. Numbers use invariant culture, and hashes are
    /// upper-cased so "ab12" and "AB12" give the same text. Reordering or adding a value changes
    /// the text for every manifest.
    /// </summary>
    public string CanonicalText()
    {
        return string.Join("\n", new string[]
        {
            schema_version.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(release_id),
            SafeCanonical(display_version),
            SafeCanonical(package_url),
            package_bytes.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(package_sha256).ToUpperInvariant(),
            SafeCanonical(base_release_id),
            base_root_exe_bytes.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(base_root_exe_sha256).ToUpperInvariant(),
            base_shipping_exe_bytes.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(base_shipping_exe_sha256).ToUpperInvariant(),
            SafeCanonical(patch_url),
            patch_bytes.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(patch_sha256).ToUpperInvariant(),
            SafeCanonical(root_exe_path),
            root_exe_bytes.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(root_exe_sha256).ToUpperInvariant(),
            SafeCanonical(shipping_exe_path),
            shipping_exe_bytes.ToString(CultureInfo.InvariantCulture),
            SafeCanonical(shipping_exe_sha256).ToUpperInvariant()
        });
    }

    /// <summary>
    /// Throws InvalidDataException for null, blank or multi-line values, since an embedded newline
    /// would shift the canonical lines. Otherwise it trims, so " v2 " becomes "v2". Every string
    /// field, base and patch ones included, must be set.
    /// </summary>
    private static string SafeCanonical(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
        {
            throw new InvalidDataException("배포 정보의 형식이 올바르지 않습니다.");
        }
        return value.Trim();
    }
}

/// <summary>
/// Public fields for received and total bytes and the transfer rate; nothing here computes them.
/// </summary>
internal sealed class DownloadProgress
{
    public long Received;
    public long Total;
    public double BytesPerSecond;
}
