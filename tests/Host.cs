using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the tests share: a registry and a folder of their own, and the two stand-in servers,
/// started once, Twitter reached through http_proxy as the README sets it.
/// </summary>
static class Host
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tweetsql-tests-" + Process.GetCurrentProcess().Id);
    public static readonly int SqlPort;

    static Host()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + start("Twitter.exe",
            "alice secret alice@example.com bob hunter2 bob@example.com carol pass3 carol@example.com"));
        SqlPort = start("SqlServer.exe", "sa pw tweetdb");
        AppDomain.CurrentDomain.ProcessExit += delegate { Directory.Delete(Folder, true); };
    }

    public static void Init()
    {
    }

    /// <summary>
    /// Starts a stand-in on a free port, waits until it listens and returns the port.
    /// </summary>
    static int start(string program, string arguments)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + " " + port + " " + arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        Process process = Process.Start(info);
        process.OutputDataReceived += delegate { };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += delegate { process.Kill(); };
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
