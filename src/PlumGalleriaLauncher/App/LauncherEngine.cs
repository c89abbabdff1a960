/*
 * Fetches a signed release manifest, brings the local client up to that release, and launches the
 * game. GetManifestAsync downloads the manifest JSON from ProductInfo.ManifestUrl, and
 * ParseAndValidateManifest checks its fields and its RSA signature before returning it.
 * InstallReleaseAsync then chooses between two routes: patching a copy of the installed base
 * release, or downloading the full base package first. It downloads with resume and retries,
 * verifies size and SHA-256, and hands off to InstallRelease. InstallRelease builds the new client
 * in a staging folder and swaps it into ClientRoot, keeping the old copy until the release marker
 * is written. Progress flows out through the two callbacks given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PlumGalleriaLauncher.App
{
    internal sealed class LauncherEngine
    {
        /// <summary>
        /// Receives a title, a detail line and an overall progress value, which runs from 3 to 100
        /// in this class. It is invoked without a null check, so it must not be null.
        /// </summary>
        private readonly Action<string, string, int> reportStage;
        /// <summary>
        /// Called after every chunk written during a download. Unlike reportStage, a null value is
        /// allowed and skipped.
        /// </summary>
        private readonly Action<DownloadProgress> reportDownload;

        internal LauncherEngine(Action<string, string, int> reportStage, Action<DownloadProgress> reportDownload)
        {
            this.reportStage = reportStage;
            this.reportDownload = reportDownload;
        }

        internal async Task<ReleaseManifest> GetManifestAsync(CancellationToken token)
        {
            reportStage("최신 버전을 확인하고 있어요", "공식 배포 정보와 전자서명을 확인합니다.", 3);
            var uri = new Uri(ProductInfo.ManifestUrl, UriKind.Absolute);
            // The URL is checked before any request, so only HTTPS on ProductInfo.DeliveryHost is
            // ever contacted for the manifest.
            if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, ProductInfo.DeliveryHost, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("허용되지 않은 배포 정보 주소입니다.");

            // With redirects disabled, a 3xx answer comes back as its own status and is rejected
            // by the 200 check below, so the request cannot be led to another host.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            {
                // ResponseContentRead buffers the whole body inside GetAsync, so this 20-second
                // limit covers the download of the JSON as well as the headers.
                client.Timeout = TimeSpan.FromSeconds(20);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("PlumGalleriaPatcher/" + ProductInfo.LauncherVersion);
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    // Only 200 is accepted; any other status, including 204 or 206, throws with
                    // the numeric code in the message.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new HttpRequestException("배포 정보를 불러오지 못했습니다. (HTTP " + (int)response.StatusCode + ")");
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ParseAndValidateManifest(json);
                }
            }
        }

        /// <summary>
        /// Returns the manifest only when every check passes: schema, sizes, hash format, relative
        /// paths, download URLs and finally the signature. Any failure throws InvalidDataException
        /// or SecurityException, and nothing is returned partially checked. It is static so it can
        /// run without the progress callbacks.
        /// </summary>
        internal static ReleaseManifest ParseAndValidateManifest(string json)
        {
            ReleaseManifest manifest;
            try
            {
                var serializer = new JavaScriptSerializer();
                manifest = serializer.Deserialize<ReleaseManifest>(json);
            }
            catch (Exception exception)
            {
                // Any serializer failure is wrapped, so callers see one exception type for
                // unreadable JSON.
                throw new InvalidDataException("배포 정보를 읽을 수 없습니다.", exception);
            }

            // Only schema version 2 is accepted; a JSON literal null that deserializes to null
            // lands here too.
            if (manifest == null || manifest.schema_version != 2)
                throw new InvalidDataException("지원하지 않는 배포 정보입니다.");
            // Every size must be positive. These exact byte counts are later compared against file
            // lengths and used as download limits.
            if (manifest.package_bytes <= 0 || manifest.patch_bytes <= 0 || manifest.base_root_exe_bytes <= 0 || manifest.base_shipping_exe_bytes <= 0 || manifest.root_exe_bytes <= 0 || manifest.shipping_exe_bytes <= 0)
                throw new InvalidDataException("배포 파일 크기 정보가 올바르지 않습니다.");

            // These checks cover only the format, 64 hex characters; the values are compared
            // against real files later.
            RequireSha256(manifest.package_sha256);
            RequireSha256(manifest.patch_sha256);
            RequireSha256(manifest.base_root_exe_sha256);
            RequireSha256(manifest.base_shipping_exe_sha256);
            RequireSha256(manifest.root_exe_sha256);
            RequireSha256(manifest.shipping_exe_sha256);
            // Both executable paths are rejected here if absolute or if they contain empty, "." or
            // ".." segments. CombineSafe repeats this check whenever they are joined to a root.
            ValidateRelativePath(manifest.root_exe_path);
            ValidateRelativePath(manifest.shipping_exe_path);

            Uri downloadUri;
            // The full package must come from PackageHost, while the patch below must come from
            // DeliveryHost. Both must use HTTPS and have a path ending in .zip in any letter case.
            if (!Uri.TryCreate(manifest.package_url, UriKind.Absolute, out downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(downloadUri.Host, ProductInfo.PackageHost, StringComparison.OrdinalIgnoreCase) ||
                !downloadUri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("허용되지 않은 클라이언트 주소입니다.");
            Uri patchUri;
            if (!Uri.TryCreate(manifest.patch_url, UriKind.Absolute, out patchUri) || patchUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(patchUri.Host, ProductInfo.DeliveryHost, StringComparison.OrdinalIgnoreCase) ||
                !patchUri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("허용되지 않은 패치 주소입니다.");

            byte[] signature;
            // A missing signature is decoded as empty text instead of failing with
            // ArgumentNullException. Malformed Base64 becomes a SecurityException.
            try { signature = Convert.FromBase64String(manifest.signature ?? string.Empty); }
            catch (FormatException exception) { throw new SecurityException("배포 정보의 전자서명이 올바르지 않습니다.", exception); }

            // The verification key is an XML RSA key read from a resource embedded in this
            // assembly.
            string xmlKey = ReadEmbeddedText(ProductInfo.PublicKeyResource);
            // The signature covers the UTF-8 bytes of manifest.CanonicalText(), not the downloaded
            // JSON. The signer must therefore produce that same text from the same field values.
            byte[] data = Encoding.UTF8.GetBytes(manifest.CanonicalText());
            bool valid;
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being saved in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(xmlKey);
                // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the
                // SHA-256 hash of data.
                valid = rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
            if (!valid)
                throw new SecurityException("배포 정보의 전자서명 검증에 실패했습니다.");
            return manifest;
        }

        /// <summary>
        /// Checks, from cheapest to most costly: the marker text against release_id, then the sizes
        /// of the two executables, then their SHA-256 values. Only these two files are hashed. Any
        /// exception, including a SecurityException from CombineSafe, counts as not current.
        /// </summary>
        internal static bool IsInstalledReleaseCurrent(ReleaseManifest manifest)
        {
            try
            {
                if (!File.Exists(ProductInfo.ReleaseMarker)) return false;
                // Trim lets a marker with a trailing newline still match. The comparison itself is
                // ordinal and case-sensitive.
                string installed = File.ReadAllText(ProductInfo.ReleaseMarker, Encoding.UTF8).Trim();
                if (!string.Equals(installed, manifest.release_id, StringComparison.Ordinal)) return false;
                string rootExe = CombineSafe(ProductInfo.ClientRoot, manifest.root_exe_path);
                string shippingExe = CombineSafe(ProductInfo.ClientRoot, manifest.shipping_exe_path);
                var rootInfo = new FileInfo(rootExe);
                var shippingInfo = new FileInfo(shippingExe);
                if (!rootInfo.Exists || rootInfo.Length != manifest.root_exe_bytes) return false;
                if (!shippingInfo.Exists || shippingInfo.Length != manifest.shipping_exe_bytes) return false;
                // The comparison ignores case because ComputeSha256 returns uppercase hex while
                // the manifest may use lowercase.
                return string.Equals(ComputeSha256(rootExe), manifest.root_exe_sha256, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(ComputeSha256(shippingExe), manifest.shipping_exe_sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Mirrors IsInstalledReleaseCurrent but compares against the base_* fields. The base
        /// release is expected to have the executables at the same relative paths as the new
        /// release. A true result lets InstallReleaseAsync skip the full package download.
        /// </summary>
        internal static bool CanApplyPatchToInstalledBase(ReleaseManifest manifest)
        {
            try
            {
                if (!File.Exists(ProductInfo.ReleaseMarker) || !Directory.Exists(ProductInfo.ClientRoot)) return false;
                if (!string.Equals(File.ReadAllText(ProductInfo.ReleaseMarker, Encoding.UTF8).Trim(), manifest.base_release_id, StringComparison.Ordinal)) return false;
                string rootExe = CombineSafe(ProductInfo.ClientRoot, manifest.root_exe_path);
                string shippingExe = CombineSafe(ProductInfo.ClientRoot, manifest.shipping_exe_path);
                var rootInfo = new FileInfo(rootExe);
                var shippingInfo = new FileInfo(shippingExe);
                if (!rootInfo.Exists || rootInfo.Length != manifest.base_root_exe_bytes) return false;
                if (!shippingInfo.Exists || shippingInfo.Length != manifest.base_shipping_exe_bytes) return false;
                return string.Equals(ComputeSha256(rootExe), manifest.base_root_exe_sha256, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(ComputeSha256(shippingExe), manifest.base_shipping_exe_sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks only that the marker and the executable exist. It checks neither the release id
        /// nor any hash.
        /// </summary>
        internal static bool CanLaunchInstalledCopyOffline()
        {
            return File.Exists(ProductInfo.ReleaseMarker) && File.Exists(ProductInfo.GameExecutable(ProductInfo.ClientRoot));
        }

        internal async Task InstallReleaseAsync(ReleaseManifest manifest, CancellationToken token)
        {
            Directory.CreateDirectory(ProductInfo.DataRoot);
            Directory.CreateDirectory(ProductInfo.DownloadRoot);
            bool useInstalledBase = CanApplyPatchToInstalledBase(manifest);
            // For example, with a 200 MB patch and a usable installed base, the estimate is 200
            // MB. Without that base it is 200 MB plus package_bytes.
            long estimatedDownload = manifest.patch_bytes + (useInstalledBase ? 0 : manifest.package_bytes);
            // Fails before anything is downloaded if the DataRoot drive lacks room.
            EnsureFreeSpace(estimatedDownload);

            // The archive name depends only on the release id, so a later run finds the same .part
            // file to resume or the same finished archive to reuse.
            string baseAsset = "Plum-Galleria-base-" + SafeFileToken(manifest.base_release_id) + ".zip";
            string baseArchive = Path.Combine(ProductInfo.DownloadRoot, baseAsset);
            string basePartial = baseArchive + ".part";
            // A finished archive is reused when its length matches. Its hash is still checked
            // below before use.
            if (!useInstalledBase && (!File.Exists(baseArchive) || new FileInfo(baseArchive).Length != manifest.package_bytes))
            {
                SafeDeleteFile(baseArchive);
                reportStage("전시관을 내려받고 있어요", "중단해도 다음 실행에서 이어받습니다.", 8);
                // Bytes go to the .part file and are renamed to the final name only after the
                // exact size is reached.
                await DownloadWithResumeAsync(new Uri(manifest.package_url), basePartial, manifest.package_bytes, token).ConfigureAwait(false);
                ReplaceFile(basePartial, baseArchive);
            }
            if (!useInstalledBase)
            {
                token.ThrowIfCancellationRequested();
                reportStage("기본 파일을 확인하고 있어요", "SHA-256 무결성 검사를 진행합니다.", 72);
                // On a hash mismatch VerifyFileAsync deletes the archive, so the next run
                // downloads it again.
                await VerifyFileAsync(baseArchive, manifest.package_bytes, manifest.package_sha256, token).ConfigureAwait(false);
            }

            string patchAsset = "Plum-Galleria-patch-" + SafeFileToken(manifest.release_id) + ".zip";
            string patchArchive = Path.Combine(ProductInfo.DownloadRoot, patchAsset);
            string patchPartial = patchArchive + ".part";
            // The patch archive is needed on both routes.
            if (!File.Exists(patchArchive) || new FileInfo(patchArchive).Length != manifest.patch_bytes)
            {
                SafeDeleteFile(patchArchive);
                // The progress value is 12 when only the patch is fetched, and 74 when it follows
                // the base download.
                reportStage("최신 패치를 내려받고 있어요", "수정된 파일만 안전하게 받습니다.", useInstalledBase ? 12 : 74);
                await DownloadWithResumeAsync(new Uri(manifest.patch_url), patchPartial, manifest.patch_bytes, token).ConfigureAwait(false);
                ReplaceFile(patchPartial, patchArchive);
            }
            token.ThrowIfCancellationRequested();
            reportStage("패치 파일을 확인하고 있어요", "SHA-256 무결성 검사를 진행합니다.", 80);
            await VerifyFileAsync(patchArchive, manifest.patch_bytes, manifest.patch_sha256, token).ConfigureAwait(false);

            token.ThrowIfCancellationRequested();
            reportStage("Plum Galleria를 설치하고 있어요", "기존 버전은 안전하게 보관한 뒤 교체합니다.", 84);
            // InstallRelease does blocking file work, so it runs on the thread pool. When the
            // installed copy is the base, it receives null instead of an archive path.
            await Task.Run(() => InstallRelease(useInstalledBase ? null : baseArchive, patchArchive, useInstalledBase, manifest, token), token).ConfigureAwait(false);

            // Reached only when installation succeeded. If InstallRelease throws, the verified
            // archives stay for the next run.
            SafeDeleteFile(baseArchive);
            SafeDeleteFile(patchArchive);
            reportStage("설치가 완료됐어요", "잠시 후 Plum Galleria가 자동으로 실행됩니다.", 100);
        }

        /// <summary>
        /// Makes up to three attempts, and the .part file survives between them so each attempt can
        /// resume. The waits are 1200 ms after the first failure and 2400 ms after the second, with
        /// none after the last. Cancellation is rethrown at once and never retried. After three
        /// failures an IOException carries the last error as its inner exception.
        /// </summary>
        private async Task DownloadWithResumeAsync(Uri uri, string partialPath, long expectedBytes, CancellationToken token)
        {
            Exception lastException = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await DownloadAttemptAsync(uri, partialPath, expectedBytes, token).ConfigureAwait(false);
                    var info = new FileInfo(partialPath);
                    // An attempt that ends short of the expected size counts as a failure and is
                    // retried.
                    if (!info.Exists || info.Length != expectedBytes)
                        throw new InvalidDataException("다운로드된 파일 크기가 예상과 다릅니다.");
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    lastException = exception;
                    LauncherLog.Write("download attempt " + attempt + " failed: " + exception.Message);
                    if (attempt < 3) await Task.Delay(1200 * attempt, token).ConfigureAwait(false);
                }
            }
            throw new IOException("다운로드를 완료하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.", lastException);
        }

        private async Task DownloadAttemptAsync(Uri uri, string partialPath, long expectedBytes, CancellationToken token)
        {
            // Bytes already in the .part file become the resume offset. A file at or past the
            // expected size is discarded, and the download restarts from zero.
            long initial = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            if (initial < 0 || initial >= expectedBytes)
            {
                SafeDeleteFile(partialPath);
                initial = 0;
            }

            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // The whole transfer can exceed any fixed limit, so only the token stops a stalled
                // download.
                client.Timeout = Timeout.InfiniteTimeSpan;
                client.DefaultRequestHeaders.UserAgent.ParseAdd("PlumGalleriaPatcher/" + ProductInfo.LauncherVersion);
                // Asks for the bytes from the current length to the end, for example
                // "bytes=41943040-" when 40 MiB are already on disk.
                if (initial > 0) request.Headers.Range = new RangeHeaderValue(initial, null);

                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // Resuming requires both a range request and a 206 reply. A 200 reply carries
                    // the whole body, so the offset resets and the file is recreated. For example,
                    // a 40 MiB partial file answered with 200 is truncated and counting restarts
                    // at 0.
                    bool resumed = initial > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                        throw new HttpRequestException("다운로드 서버 응답이 올바르지 않습니다. (HTTP " + (int)response.StatusCode + ")");
                    if (!resumed) initial = 0;

                    FileMode mode = resumed ? FileMode.Append : FileMode.Create;
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(partialPath, mode, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        var buffer = new byte[1024 * 1024];
                        long received = initial;
                        long speedWindowStart = received;
                        var speedWatch = Stopwatch.StartNew();
                        double bytesPerSecond = 0;
                        while (true)
                        {
                            int read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                            if (read <= 0) break;
                            await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            received += read;
                            // Stops as soon as more than the manifest size has arrived, instead of
                            // filling the disk.
                            if (received > expectedBytes)
                                throw new InvalidDataException("다운로드 크기가 허용 범위를 초과했습니다.");
                            // Speed is measured over windows of at least 500 ms. For example, 3
                            // MiB received in 0.6 s gives 5 MiB/s. The value stays 0 until the
                            // first window closes, and Math.Max prevents a division by zero.
                            if (speedWatch.ElapsedMilliseconds >= 500)
                            {
                                bytesPerSecond = (received - speedWindowStart) / Math.Max(0.001, speedWatch.Elapsed.TotalSeconds);
                                speedWindowStart = received;
                                speedWatch.Restart();
                            }
                            // Each report carries the running total, which includes any resumed
                            // bytes, and the latest window speed.
                            if (reportDownload != null) reportDownload(new DownloadProgress { Received = received, Total = expectedBytes, BytesPerSecond = bytesPerSecond });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the size first so that a file of the wrong length is never hashed. A wrong size
        /// throws but keeps the file, while a wrong hash deletes it. Hashing runs on the thread
        /// pool and stops when the token is cancelled.
        /// </summary>
        private static async Task VerifyFileAsync(string path, long expectedBytes, string expectedSha256, CancellationToken token)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != expectedBytes)
                throw new InvalidDataException("다운로드된 파일 크기가 올바르지 않습니다.");
            string actual = await Task.Run(() => ComputeSha256(path, token), token).ConfigureAwait(false);
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                SafeDeleteFile(path);
                throw new SecurityException("다운로드된 파일의 무결성 검증에 실패했습니다. 파일을 삭제했으니 다시 시도해 주세요.");
            }
        }

        /// <summary>
        /// Uses fixed staging and previous folders under DataRoot and clears both first, so
        /// leftovers from an interrupted run cannot mix in. The new client is fully built and both
        /// executables are verified before the live folder is touched. The finally block always
        /// removes staging; after a successful swap it no longer exists.
        /// </summary>
        internal static void InstallRelease(string baseArchivePath, string patchArchivePath, bool useInstalledBase, ReleaseManifest manifest, CancellationToken token)
        {
            string staging = Path.Combine(ProductInfo.DataRoot, "Client.staging");
            string previous = Path.Combine(ProductInfo.DataRoot, "Client.previous");
            SafeDeleteDirectory(staging);
            SafeDeleteDirectory(previous);
            Directory.CreateDirectory(staging);
            try
            {
                // Copying instead of patching ClientRoot in place leaves the live client unchanged
                // if the patch fails.
                if (useInstalledBase) CopyDirectorySafely(ProductInfo.ClientRoot, staging, token);
                else
                {
                    if (string.IsNullOrWhiteSpace(baseArchivePath)) throw new InvalidDataException("기본 설치 파일을 찾을 수 없습니다.");
                    ExtractArchiveSafely(baseArchivePath, staging, token);
                }
                // The patch is extracted with overwriting allowed so that it can replace base
                // files. Base extraction uses CreateNew, so a base archive that holds the same
                // file twice throws.
                ExtractPatchArchiveSafely(patchArchivePath, staging, token);
                string rootExe = CombineSafe(staging, manifest.root_exe_path);
                string shippingExe = CombineSafe(staging, manifest.shipping_exe_path);
                // Only the two executables are checked against the manifest; other patched files
                // are trusted to the archive hashes.
                VerifyExactFile(rootExe, manifest.root_exe_bytes, manifest.root_exe_sha256, token);
                VerifyExactFile(shippingExe, manifest.shipping_exe_bytes, manifest.shipping_exe_sha256, token);

                bool hadPrevious = false;
                bool movedIn = false;
                try
                {
                    if (Directory.Exists(ProductInfo.ClientRoot))
                    {
                        // The live client is moved aside before staging takes its place, because
                        // Directory.Move fails if the target already exists.
                        Directory.Move(ProductInfo.ClientRoot, previous);
                        hadPrevious = true;
                    }
                    Directory.Move(staging, ProductInfo.ClientRoot);
                    movedIn = true;
                    // The marker is written only after the new client is in place, so it never
                    // names a release that is missing from ClientRoot.
                    File.WriteAllText(ProductInfo.ReleaseMarker, manifest.release_id, new UTF8Encoding(false));
                    // The old copy is removed only after the marker is written, and a failure here
                    // is just logged.
                    SafeDeleteDirectory(previous);
                }
                catch
                {
                    // A live client that could not be moved aside is kept.
                    if (movedIn) SafeDeleteDirectory(ProductInfo.ClientRoot);
                    // Puts the old client back only if it was moved aside and is still there.
                    if (hadPrevious && Directory.Exists(previous)) Directory.Move(previous, ProductInfo.ClientRoot);
                    throw;
                }
            }
            finally { SafeDeleteDirectory(staging); }
        }

        internal static void ExtractArchiveSafely(string archivePath, string destination, CancellationToken token)
        {
            ExtractArchiveSafelyInternal(archivePath, destination, token, false);
        }

        internal static void ExtractPatchArchiveSafely(string archivePath, string destination, CancellationToken token)
        {
            ExtractArchiveSafelyInternal(archivePath, destination, token, true);
        }

        /// <summary>
        /// The destination ends with a separator, so the prefix check matches whole folder names.
        /// An entry such as "../x.dll" resolves outside the destination and aborts the whole
        /// extraction. Entries are written in archive order, and the token is checked per entry and
        /// per chunk.
        /// </summary>
        private static void ExtractArchiveSafelyInternal(string archivePath, string destination, CancellationToken token, bool overwriteExisting)
        {
            string destinationRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var source = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(source, ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    string name = (entry.FullName ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
                    // Entries with blank names are skipped.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string target = Path.GetFullPath(Path.Combine(destinationRoot, name));
                    if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        throw new SecurityException("설치 파일에 허용되지 않은 경로가 포함되어 있습니다.");
                    // Zip folder entries end in a slash, which leaves ZipArchiveEntry.Name empty.
                    bool isDirectory = name.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) || string.IsNullOrEmpty(entry.Name);
                    if (isDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    using (Stream input = entry.Open())
                    using (var output = new FileStream(target, overwriteExisting ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[1024 * 1024];
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, count);
                            token.ThrowIfCancellationRequested();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack and copies every folder and file into
        /// the destination. Any symbolic link or junction found under the source aborts the copy
        /// instead of being followed. Relative paths are cut from each path by the length of
        /// sourceRoot, because Directory.GetDirectories and GetFiles return paths that start with
        /// the folder they were given.
        /// </summary>
        internal static void CopyDirectorySafely(string source, string destination, CancellationToken token)
        {
            string sourceRoot = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string destinationRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(sourceRoot)) throw new DirectoryNotFoundException("설치된 기본 클라이언트를 찾을 수 없습니다.");
            var directories = new Stack<string>();
            directories.Push(sourceRoot.TrimEnd(Path.DirectorySeparatorChar));
            while (directories.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string current = directories.Pop();
                foreach (string child in Directory.GetDirectories(current))
                {
                    var dirInfo = new DirectoryInfo(child);
                    if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new SecurityException("설치 폴더에 허용되지 않은 연결 경로가 있습니다.");
                    string relative = child.Substring(sourceRoot.Length);
                    Directory.CreateDirectory(Path.Combine(destinationRoot, relative));
                    directories.Push(child);
                }
                foreach (string file in Directory.GetFiles(current))
                {
                    token.ThrowIfCancellationRequested();
                    var fileInfo = new FileInfo(file);
                    if ((fileInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new SecurityException("설치 폴더에 허용되지 않은 연결 파일이 있습니다.");
                    string relative = file.Substring(sourceRoot.Length);
                    string target = Path.Combine(destinationRoot, relative);
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // Overwriting is off; the destination is the freshly cleared staging folder.
                    File.Copy(file, target, false);
                }
            }
        }

        /// <summary>
        /// Starts the executable through the shell with its own folder as the working directory and
        /// returns without waiting for it.
        /// </summary>
        internal static void LaunchGame()
        {
            string exe = ProductInfo.GameExecutable(ProductInfo.ClientRoot);
            if (!File.Exists(exe)) throw new FileNotFoundException("설치된 게임 실행 파일을 찾을 수 없습니다.", exe);
            Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
        }

        /// <summary>
        /// Requires the larger of 3 GiB and three times the download size on the DataRoot drive.
        /// For example, a 1.5 GiB download needs 4.5 GiB, and a 500 MB download needs 3 GiB.
        /// </summary>
        private static void EnsureFreeSpace(long downloadBytes)
        {
            string root = Path.GetPathRoot(ProductInfo.DataRoot);
            var drive = new DriveInfo(root);
            long required = Math.Max(3L * 1024 * 1024 * 1024, downloadBytes * 3);
            if (drive.AvailableFreeSpace < required)
                throw new IOException("설치를 위해 " + FormatBytes(required) + " 이상의 여유 공간이 필요합니다. 현재 여유 공간은 " + FormatBytes(drive.AvailableFreeSpace) + "입니다.");
        }

        /// <summary>
        /// Short-circuits, so the hash is computed only for an existing file of the right length.
        /// Every failure raises the same SecurityException.
        /// </summary>
        private static void VerifyExactFile(string path, long expectedBytes, string expectedSha256, CancellationToken token)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != expectedBytes || !string.Equals(ComputeSha256(path, token), expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("설치된 핵심 파일의 무결성 확인에 실패했습니다.");
        }

        internal static string ComputeSha256(string path)
        {
            return ComputeSha256(path, CancellationToken.None);
        }

        /// <summary>
        /// Hashes the file in 1 MiB blocks, checking the token after each block. It returns 64
        /// uppercase hex characters with the dashes from BitConverter removed.
        /// </summary>
        internal static string ComputeSha256(string path, CancellationToken token)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha256.TransformBlock(buffer, 0, read, null, 0);
                    token.ThrowIfCancellationRequested();
                }
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha256.Hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Validates the relative path, joins it to the full root path and checks that the result
        /// stays under the root. For example, "Binaries/Game.exe" becomes the full root path plus
        /// "\Binaries\Game.exe". The result is an absolute path.
        /// </summary>
        internal static string CombineSafe(string root, string relativePath)
        {
            ValidateRelativePath(relativePath);
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("허용되지 않은 파일 경로입니다.");
            return combined;
        }

        private static void ValidateRelativePath(string path)
        {
            // Rejects empty, rooted and any colon-bearing paths, the last of which also blocks
            // drive-relative forms like "C:x".
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.IndexOf(':') >= 0)
                throw new SecurityException("허용되지 않은 파일 경로입니다.");
            string normalized = path.Replace('/', Path.DirectorySeparatorChar);
            string[] parts = normalized.Split(Path.DirectorySeparatorChar);
            foreach (var part in parts)
            {
                // Empty segments reject leading, trailing or doubled slashes; for example "a//b",
                // "a/./b" and "../b" all throw.
                if (string.IsNullOrEmpty(part) || part == "." || part == "..")
                    throw new SecurityException("허용되지 않은 파일 경로입니다.");
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case.
        /// </summary>
        private static void RequireSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
                throw new InvalidDataException("SHA-256 정보가 올바르지 않습니다.");
            foreach (char ch in value)
            {
                bool ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!ok) throw new InvalidDataException("SHA-256 정보가 올바르지 않습니다.");
            }
        }

        private static string ReadEmbeddedText(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream returns null for an unknown resource name, which is
                // turned into an explicit error here.
                if (stream == null) throw new InvalidOperationException("보안 키를 불러오지 못했습니다.");
                using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', and drops everything else. For example, "1.2.0/rc"
        /// becomes "120rc". A null id, or one with no kept characters, becomes "release".
        /// </summary>
        private static string SafeFileToken(string value)
        {
            var sb = new StringBuilder();
            foreach (char ch in value ?? string.Empty)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
            }
            return sb.Length == 0 ? "release" : sb.ToString();
        }

        /// <summary>
        /// Uses binary units with GB and MB labels. For example, 3221225472 gives "3.00 GB" and
        /// 524288000 gives "500.0 MB". The decimal separator follows the current culture.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            const double GiB = 1024d * 1024d * 1024d;
            const double MiB = 1024d * 1024d;
            if (bytes >= GiB) return (bytes / GiB).ToString("0.00") + " GB";
            return (bytes / MiB).ToString("0.0") + " MB";
        }

        /// <summary>
        /// File.Move throws if the destination exists, so any old file is removed first.
        /// </summary>
        private static void ReplaceFile(string source, string destination)
        {
            SafeDeleteFile(destination);
            File.Move(source, destination);
        }

        /// <summary>
        /// Cleanup errors are logged and swallowed, so a locked file never aborts the caller.
        /// </summary>
        internal static void SafeDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch (Exception exception) { LauncherLog.Write("cleanup file failed: " + exception.Message); }
        }

        /// <summary>
        /// Deletes recursively. Like SafeDeleteFile, it only logs failures, so a folder may remain
        /// after this returns.
        /// </summary>
        internal static void SafeDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch (Exception exception) { LauncherLog.Write("cleanup directory failed: " + exception.Message); }
        }
    }
}
