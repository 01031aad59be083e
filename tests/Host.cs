using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimusLauncher.Tests;

/// <summary>
/// A temporary folder that holds the built programs, the processes started in it, and the
/// stand-in download server. Dispose ends every process whose command line names the folder.
/// </summary>
public abstract class Host : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "animus-test-" + Guid.NewGuid().ToString("N"));
    protected readonly string ServerRoot;
    protected string Downloads = "http://127.0.0.1:1/";
    private Process? server;
    private readonly StringBuilder serverLog = new StringBuilder();

    protected Host()
    {
        Directory.CreateDirectory(Dir);
        foreach (var f in Directory.GetFiles(Path.Combine(Root, "bin"))) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
        ServerRoot = Dir + "-server";
        Directory.CreateDirectory(ServerRoot);
    }

    protected string ServerLog { get { lock (serverLog) return serverLog.ToString(); } }

    protected void Put(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    protected void AddGame() => File.Copy(Path.Combine(Root, "stubs", "ACRMP.exe"), Path.Combine(Dir, "ACRMP.exe"));

    protected void StartServer()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "download_server.py")}\" \"{ServerRoot}\" {port}") { UseShellExecute = false, RedirectStandardError = true };
        server = Process.Start(psi)!;
        server.ErrorDataReceived += (s, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        Downloads = $"http://127.0.0.1:{port}/";
        Assert.True(Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }), "server did not start");
    }

    protected Process Start(string exe, string args = "")
    {
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, exe)}\" {args}") { UseShellExecute = false, WorkingDirectory = Dir };
        psi.EnvironmentVariables["ANIMUS_DOWNLOADS"] = Downloads;
        return Process.Start(psi)!;
    }

    /// <summary>The id of the first window whose title matches, or null after the bound.</summary>
    protected static string? Window(string titleRegex, int seconds = 60)
    {
        // A search fails when a window goes away while it runs, so it is asked again.
        string id = "";
        Until(() => (id = Run("xdotool", $"search --name \"{titleRegex}\"").Split('\n')[0].Trim()).Length > 0, seconds);
        return id.Length > 0 ? id : null;
    }

    /// <summary>Waits for the window and presses the keys in it, such as "Return" or "Tab Return".
    /// A key that comes before the window takes input is lost, so they are pressed until it goes.</summary>
    protected static void Answer(string titleRegex, string keys = "Return")
    {
        Assert.True(Window(titleRegex) != null, "no window " + titleRegex);
        Assert.True(Until(() => !(Window(titleRegex, 0) is string id) || Press(id, keys)), "window stays: " + titleRegex);
    }

    /// <summary>Presses Return, on Play, in the main window until the condition holds.</summary>
    protected static bool PlayUntil(Func<bool> condition) => Window("^Animus Launcher$") is string id && Until(() => Press(id, "Return") || condition());

    protected string GameStarted => Path.Combine(Dir, "ACRMP.started");

    private static bool Press(string id, string keys)
    {
        Run("xdotool", $"key --window {id} {keys}");
        Thread.Sleep(1000);
        return false;
    }

    protected static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>Polls the condition, at most for the bound.</summary>
    protected static bool Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    /// <summary>The ids of the processes whose command line names this folder and holds the text.</summary>
    protected int[] Processes(string text = "") => Directory.GetDirectories("/proc")
        .Select(p => int.TryParse(Path.GetFileName(p), out int id) ? id : 0)
        .Where(id => id > 0 && CommandLine(id) is string c && c.Contains(Dir + Path.DirectorySeparatorChar) && c.Contains(text))
        .ToArray();

    private static string? CommandLine(int id)
    {
        try { return File.ReadAllText($"/proc/{id}/cmdline").Replace('\0', ' '); } catch { return null; }
    }

    /// <summary>Waits until the updater has restarted the launcher in this folder.</summary>
    protected void AssertLauncherRestarted() =>
        Assert.True(Until(() => Processes("AnimusLauncher.exe --launchedByUpdater").Length > 0), "launcher not restarted");

    public void Dispose()
    {
        foreach (var id in Processes()) try { Process.GetProcessById(id).Kill(); } catch { }
        try { server?.Kill(); } catch { }
        try { Directory.Delete(Dir, true); Directory.Delete(ServerRoot, true); } catch { }
    }
}
