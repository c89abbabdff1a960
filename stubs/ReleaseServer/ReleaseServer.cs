// Release server stand-in: the launcher's delivery and package hosts cannot be had here.
// It builds release N from the content folders under releases/ (the package is the whole of
// release N-1, the patch the files changed from N-1 to N, the stand-in game at the game
// executable's path in each), signs the manifest with the stand-in release key, and serves the
// manifest and the patch on the delivery host and the package on the package host. Clients reach
// it as an HTTPS proxy: it answers "CONNECT host:443" and speaks TLS inside the tunnel with a
// certificate for both hosts, issued by a CA that openssl makes in the state folder.
//   mono ReleaseServer.exe [--release N] [--port P] [--state DIR]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class ReleaseServer
{
    private const string PfxPassword = "stand-in";
    private const string NotFound = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
    private const string ShippingExePath = "Windows/SCLRestaurant002/Binaries/Win64/SCLRestaurant002-Win64-Shipping.exe";
    private static readonly string RootExePath = ProductInfo.GameExecutable(string.Empty).Replace(Path.DirectorySeparatorChar, '/');
    /// <summary>
    /// Host and path of every file served, mapped to the file on disk.
    /// </summary>
    private static readonly Dictionary<string, string> Routes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static X509Certificate2 certificate;

    private static void Main(string[] args)
    {
        int release = int.Parse(Option(args, "--release", "1"), CultureInfo.InvariantCulture);
        int port = int.Parse(Option(args, "--port", "0"), CultureInfo.InvariantCulture);
        string state = Path.GetFullPath(Option(args, "--state", "release-server"));
        Directory.CreateDirectory(Path.Combine(state, "www"));
        MakeCertificates(state);
        certificate = new X509Certificate2(Path.Combine(state, "server.pfx"), PfxPassword);
        Publish(release, Path.Combine(state, "www"));

        var listener = new TcpListener(IPAddress.Loopback, port);
        // A restart on the same port must not wait for the old connections to time out.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Console.WriteLine("listening 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.WriteLine("release " + release + " published; CA " + Path.Combine(state, "ca.crt"));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    private static string Option(string[] args, string name, string fallback)
    {
        int index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
    }

    private static void MakeCertificates(string state)
    {
        // The CA stays in the state folder across restarts, so a trust added once with cert-sync
        // still holds; the server certificate is made anew at every start.
        if (!File.Exists(Path.Combine(state, "ca.crt")))
            OpenSsl(state, "req -x509 -newkey rsa:2048 -nodes -days 30 -keyout ca.key -out ca.crt -subj \"/CN=Plum Galleria release stand-in CA\" -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
        OpenSsl(state, "req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=" + ProductInfo.DeliveryHost + " -addext subjectAltName=DNS:" + ProductInfo.DeliveryHost + ",DNS:" + ProductInfo.PackageHost);
        OpenSsl(state, "x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -copy_extensions copy -out server.crt");
        // Mono loads a PFX only in this legacy form.
        OpenSsl(state, "pkcs12 -export -in server.crt -inkey server.key -out server.pfx -passout pass:" + PfxPassword + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
    }

    private static void OpenSsl(string folder, string arguments)
    {
        var start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + " failed: " + errors);
        }
    }

    private static void Publish(int release, string www)
    {
        Dictionary<string, byte[]> baseFiles = ReadRelease(release - 1);
        Dictionary<string, byte[]> releaseFiles = ReadRelease(release);
        var manifest = new ReleaseManifest
        {
            schema_version = 2,
            release_id = "release-" + release,
            display_version = "1." + release + ".0",
            base_release_id = "release-" + (release - 1),
            root_exe_path = RootExePath,
            shipping_exe_path = ShippingExePath
        };
        string packageName = "Plum-Galleria-base-" + manifest.base_release_id + ".zip";
        string patchName = "Plum-Galleria-patch-" + manifest.release_id + ".zip";
        string package = WriteZip(Path.Combine(www, packageName), baseFiles);
        string patch = WriteZip(Path.Combine(www, patchName), releaseFiles.Where(file =>
            !baseFiles.ContainsKey(file.Key) || !baseFiles[file.Key].SequenceEqual(file.Value)));

        manifest.package_url = "https://" + ProductInfo.PackageHost + "/downloads/" + packageName;
        manifest.package_bytes = new FileInfo(package).Length;
        manifest.package_sha256 = Sha256(File.ReadAllBytes(package));
        manifest.patch_url = "https://" + ProductInfo.DeliveryHost + "/downloads/" + patchName;
        manifest.patch_bytes = new FileInfo(patch).Length;
        manifest.patch_sha256 = Sha256(File.ReadAllBytes(patch));
        manifest.base_root_exe_bytes = baseFiles[RootExePath].Length;
        manifest.base_root_exe_sha256 = Sha256(baseFiles[RootExePath]);
        manifest.base_shipping_exe_bytes = baseFiles[ShippingExePath].Length;
        manifest.base_shipping_exe_sha256 = Sha256(baseFiles[ShippingExePath]);
        manifest.root_exe_bytes = releaseFiles[RootExePath].Length;
        manifest.root_exe_sha256 = Sha256(releaseFiles[RootExePath]);
        manifest.shipping_exe_bytes = releaseFiles[ShippingExePath].Length;
        manifest.shipping_exe_sha256 = Sha256(releaseFiles[ShippingExePath]);

        // The launcher verifies PKCS#1 v1.5 with SHA-256 over the UTF-8 canonical text.
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-signing-key.xml")));
            manifest.signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(manifest.CanonicalText()), "SHA256"));
        }
        string manifestPath = new Uri(ProductInfo.ManifestUrl).AbsolutePath;
        string manifestFile = Path.Combine(www, Path.GetFileName(manifestPath));
        File.WriteAllText(manifestFile, new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));

        Routes[ProductInfo.DeliveryHost + manifestPath] = manifestFile;
        Routes[ProductInfo.PackageHost + new Uri(manifest.package_url).AbsolutePath] = package;
        Routes[ProductInfo.DeliveryHost + new Uri(manifest.patch_url).AbsolutePath] = patch;
    }

    /// <summary>
    /// The files of one release folder by their relative path, with the stand-in game added at the
    /// game executable's path.
    /// </summary>
    private static Dictionary<string, byte[]> ReadRelease(int release)
    {
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "releases", release.ToString(CultureInfo.InvariantCulture));
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("No release content folder " + folder);
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(
            path => path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
            File.ReadAllBytes);
        files[RootExePath] = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInGame.exe"));
        return files;
    }

    private static string WriteZip(string path, IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                using (Stream entry = zip.CreateEntry(file.Key).Open())
                    entry.Write(file.Value, 0, file.Value.Length);
            }
        }
        return path;
    }

    private static string Sha256(byte[] data)
    {
        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", string.Empty);
    }

    /// <summary>
    /// One proxy tunnel carrying one request; anything but a CONNECT to port 443 or a GET of a
    /// served file gets 404, and nothing is redirected.
    /// </summary>
    private static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (NetworkStream network = client.GetStream())
            {
                string[] connect = ReadHead(network)[0].Split(' ');
                if (connect[0] != "CONNECT" || !connect[1].EndsWith(":443", StringComparison.Ordinal))
                {
                    WriteText(network, NotFound);
                    Console.WriteLine(string.Join(" ", connect) + " -> 404");
                    return;
                }
                string host = connect[1].Substring(0, connect[1].Length - 4);
                WriteText(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (var tls = new SslStream(network))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string[] head = ReadHead(tls);
                    string[] request = head[0].Split(' ');
                    string range = head.Where(line => line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                        .Select(line => line.Substring(6).Trim()).FirstOrDefault();
                    string file;
                    string status = request[0] == "GET" && Routes.TryGetValue(host + request[1], out file)
                        ? SendFile(tls, file, range)
                        : WriteText(tls, NotFound);
                    Console.WriteLine("GET " + host + request[1] + (range == null ? string.Empty : " Range: " + range) + " -> " + status);
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("connection failed: " + exception.Message);
        }
    }

    private static string[] ReadHead(Stream stream)
    {
        // Read a byte at a time, so nothing past the blank line is taken from the stream.
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            int next = stream.ReadByte();
            if (next < 0) throw new EndOfStreamException("The request ended before its headers.");
            head.Append((char)next);
        }
        return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string WriteText(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        return text.Substring(9, 3);
    }

    /// <summary>
    /// The whole file with 200, or with a "bytes=start-" or "bytes=start-end" range the part asked
    /// for with 206 and Content-Range.
    /// </summary>
    private static string SendFile(Stream stream, string path, string range)
    {
        long length = new FileInfo(path).Length;
        long start = 0;
        long end = length - 1;
        string head = "HTTP/1.1 200 OK\r\n";
        if (range != null)
        {
            string[] bounds = range.StartsWith("bytes=", StringComparison.Ordinal) ? range.Substring(6).Split('-') : new string[0];
            if (bounds.Length != 2 || !long.TryParse(bounds[0], out start) || (bounds[1].Length > 0 && !long.TryParse(bounds[1], out end)) || start > end || end >= length)
                return WriteText(stream, "HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */" + length + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            head = "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + start + "-" + end + "/" + length + "\r\n";
        }
        WriteText(stream, head + "Content-Length: " + (end - start + 1) + "\r\nConnection: close\r\n\r\n");
        using (FileStream file = File.OpenRead(path))
        {
            file.Position = start;
            // Sent in small pieces, so that a client sees even a small file arrive over several
            // reads.
            var buffer = new byte[1024];
            long left = end - start + 1;
            int read;
            while (left > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
            {
                stream.Write(buffer, 0, read);
                left -= read;
            }
        }
        return head.Substring(9, 3);
    }
}
