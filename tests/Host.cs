using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[CollectionDefinition("stand-ins")]
public class StandIns : ICollectionFixture<Host>
{
}

/// <summary>
/// One collection, so the tests run one at a time. What they share: a registry and a folder of their own, and the two stand-in servers,
/// started once for all tests and stopped after them, Twitter reached through http_proxy as the
/// README sets it.
/// </summary>
public class Host : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tweetsql-tests-" + Process.GetCurrentProcess().Id);
    public static int SqlPort;
    readonly List<Process> processes = new List<Process>();

    public Host()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + start("Twitter.exe",
            "alice secret alice@example.com bob hunter2 bob@example.com carol pass3 carol@example.com"));
        SqlPort = start("SqlServer.exe", "sa pw tweetdb");
    }

    public void Dispose()
    {
        foreach (Process process in processes)
            process.Kill();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Starts a stand-in on a free port, waits until it listens and returns the port.
    /// </summary>
    int start(string program, string arguments)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + " " + port + " " + arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        Process process = Process.Start(info);
        processes.Add(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return port;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new Exception(program + " did not start");
    }
}
