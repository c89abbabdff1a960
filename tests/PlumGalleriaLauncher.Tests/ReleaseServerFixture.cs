using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the release server stand-in, trusts its CA and points this test process at it through
/// https_proxy, and at a scratch data folder, before ProductInfo first reads LocalApplicationData.
/// </summary>
public sealed class ReleaseServerFixture : IDisposable
{
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "plum-galleria-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> lines = new List<string>();
    private Process server;
    private int release;
    private int port;

    public ReleaseServerFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(scratch, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(scratch, "config"));
        Serve(1);
        // The CA file exists only after the first Serve, because the server creates it in its
        // state folder when it starts.
        Run("cert-sync", "--user \"" + Path.Combine(scratch, "server", "ca.crt") + "\"");
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + port);
    }

    /// <summary>
    /// What the stand-in has printed: one line for each request it answered.
    /// </summary>
    internal string[] Lines
    {
        get { lock (lines) return lines.ToArray(); }
    }

    /// <summary>
    /// Restarts the stand-in on the same port when another release is wanted.
    /// </summary>
    internal void Serve(int wanted)
    {
        if (server != null && release == wanted) return;
        Stop();
        var ready = new ManualResetEventSlim();
        // On the first call port is still 0, so the server picks a free port; later calls pass the
        // port read from its output, and the proxy setting stays valid.
        server = new Process { StartInfo = Start("mono", "ReleaseServer.exe --release " + wanted + " --port " + port + " --state \"" + Path.Combine(scratch, "server") + "\"") };
        server.OutputDataReceived += (sender, line) =>
        {
            if (line.Data == null) return;
            lock (lines) lines.Add(line.Data);
            if (line.Data.StartsWith("listening 127.0.0.1:", StringComparison.Ordinal))
            {
                port = int.Parse(line.Data.Substring(20));
                ready.Set();
            }
        };
        server.Start();
        server.BeginOutputReadLine();
        if (!ready.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("The release server stand-in did not start.");
        // The release is recorded only after the server reports it is listening; a timeout leaves
        // it unrecorded, so the next Serve tries again.
        release = wanted;
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(scratch, true);
    }

    private void Stop()
    {
        if (server == null) return;
        server.Kill();
        server.WaitForExit();
        server.Dispose();
        server = null;
    }

    private static ProcessStartInfo Start(string program, string arguments)
    {
        return new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
    }

    private static void Run(string program, string arguments)
    {
        using (Process process = Process.Start(Start(program, arguments)))
        {
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + " failed.");
        }
    }
}

[CollectionDefinition("release server")]
public sealed class ReleaseServerCollection : ICollectionFixture<ReleaseServerFixture>
{
}
