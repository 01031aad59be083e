/*
 * Runs the built updater against a local server that serves an "animus-launcher" manifest and
 * files. The tests check that it is restricted without --waitFor, that it restarts the launcher
 * silently when the served launcher matches, and that it asks before replacing files when they
 * differ. They also check that bad hashes, escaping paths, a non-JSON reply and an unreachable
 * server are reported, while the launcher stays unchanged and is still restarted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AnimusLauncher.Tests;

public class UpdaterTests : Host
{
    private readonly string launcher;
    private readonly byte[] built;
    private readonly string served;

    public UpdaterTests()
    {
        launcher = Path.Combine(Dir, "AnimusLauncher.exe");
        // built holds the launcher exactly as built; serving these bytes makes the local and
        // served copies match.
        built = File.ReadAllBytes(launcher);
        served = Path.Combine(ServerRoot, "animus-launcher");
        Directory.CreateDirectory(Path.Combine(served, "files"));
        StartServer();
    }

    /// <summary>Starts the updater as the launcher does, waiting for a process that has ended.</summary>
    private void StartUpdater()
    {
        using var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        ended.WaitForExit();
        Start("AnimusLauncherUpdater.exe", $"--waitFor {ended.Id}");
    }

    [Fact]
    public void NotStartedByTheLauncherItIsRestrictedAndFetchesNothing()
    {
        var updater = Start("AnimusLauncherUpdater.exe");
        Answer("^Updater Restricted$");
        Assert.True(updater.WaitForExit(60_000));
        Assert.DoesNotContain("GET", ServerLog);
    }

    [Fact]
    public void UpToDateItRestartsTheLauncherWithoutPrompt()
    {
        File.WriteAllBytes(Path.Combine(served, "files", "AnimusLauncher.exe"), built);
        StartUpdater();
        AssertLauncherRestarted();
        Assert.Contains("GET /animus-launcher/manifest.json", ServerLog);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UpdatePromptYesPutsTheFilesInPlaceAndNoChangesNothing(bool yes)
    {
        File.WriteAllBytes(Path.Combine(served, "files", "AnimusLauncher.exe"), built);
        Put(Path.Combine(served, "files", "sub", "data.txt"), "from server");
        // Appending text makes the local launcher's hash differ from the served one, so an update
        // is offered. old records these bytes for the No case.
        File.AppendAllText(launcher, "old");
        var old = File.ReadAllBytes(launcher);
        StartUpdater();
        // Return answers Yes and Tab Return answers No. No must leave both the launcher and
        // sub/data.txt as they were.
        Answer("^Launcher Update$", yes ? "Return" : "Tab Return");
        AssertLauncherRestarted();
        Assert.Equal(yes ? built : old, File.ReadAllBytes(launcher));
        Assert.Equal(yes ? "from server" : null, File.Exists(Path.Combine(Dir, "sub", "data.txt")) ? File.ReadAllText(Path.Combine(Dir, "sub", "data.txt")) : null);
    }

    [Theory]
    [InlineData("hash", "^Update Error$")]
    [InlineData("path", "^Update Error$")]
    [InlineData("maintenance", "^Updater - Maintenance$")]
    [InlineData("no server", "^Network Error$")]
    public void ErrorsAreReportedAndTheLauncherStillStarts(string error, string title)
    {
        string manifest = Path.Combine(served, "manifest.json");
        string outside = Path.GetFileName(Dir) + "-outside";
        // This entry's hash does not match the served launcher, so fetching it must fail
        // verification.
        string entry = "{\"path\": \"AnimusLauncher.exe\", \"size\": 1, \"hash\": \"00\"}";
        if (error == "hash") Put(manifest, "{\"files\": [" + entry + "]}");
        // The first entry climbs out of the folder to a file the server does hold; nothing may
        // then appear at Dir + "-outside".
        if (error == "path") Put(manifest, "{\"files\": [{\"path\": \"../" + outside + "\", \"size\": 1, \"hash\": \"\"}, " + entry + "]}");
        if (error == "maintenance") Put(manifest, "<html>Down for maintenance</html>");
        // Downloads is pointed back at port 1, away from the started server, so the manifest
        // request has nowhere to go.
        if (error == "no server") Downloads = "http://127.0.0.1:1/";
        File.WriteAllBytes(Path.Combine(served, "files", "AnimusLauncher.exe"), built);
        Put(Path.Combine(served, outside), "outside");
        File.AppendAllText(launcher, "old");
        var old = File.ReadAllBytes(launcher);
        StartUpdater();
        // The two manifest errors only surface after the update prompt is accepted, so that prompt
        // is answered first.
        if (error == "hash" || error == "path") Answer("^Launcher Update$");
        Answer(title);
        AssertLauncherRestarted();
        Assert.Equal(old, File.ReadAllBytes(launcher));
        Assert.False(File.Exists(Dir + "-outside"));
    }
}
