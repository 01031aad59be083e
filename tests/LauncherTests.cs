/*
 * Starts the built launcher in the test folder and drives its windows through xdotool. The tests
 * check the hand-over to the updater, whether Play starts the game depending on the bypass setting
 * and an AnimusVPN interface, the message for a game that cannot run, and that Play is disabled
 * when no game is found.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AnimusLauncher.Tests;

public class LauncherTests : Host
{
    [Fact]
    public void StartHandsOverToTheUpdaterAndExits()
    {
        // Without --launchedByUpdater, the launcher is expected to exit and leave an updater
        // waiting on its process id.
        var launcher = Start("AnimusLauncher.exe");
        Assert.True(launcher.WaitForExit(60_000), "launcher did not exit");
        Assert.True(Until(() => Processes($"AnimusLauncherUpdater.exe --waitFor {launcher.Id}").Length > 0), "updater not started");
    }

    [Fact]
    public void PlayStartsTheGameWhenTheVpnIsBypassed()
    {
        AddGame();
        Put(Path.Combine(Dir, "AnimusLauncher.ini"), "[Settings]\nSkipInitWindow=true\nBypassVPN=true\n");
        Start("AnimusLauncher.exe", "--launchedByUpdater");
        Assert.True(PlayUntil(() => File.Exists(GameStarted)), "game not started");
    }

    [Fact]
    public void PlayWithoutTheVpnShowsTheMessageAndStartsNothing()
    {
        AddGame();
        Put(Path.Combine(Dir, "AnimusLauncher.ini"), "[Settings]\nSkipInitWindow=true\nBypassVPN=false\n");
        Start("AnimusLauncher.exe", "--launchedByUpdater");
        Assert.NotNull(Window("^AnimusVPN: not connected$"));
        // Play is pressed until the message window appears, and the game's marker file must still
        // be absent afterwards.
        Assert.True(PlayUntil(() => Window("^VPN Not Connected$", 0) != null), "no VPN message");
        Assert.False(File.Exists(GameStarted));
    }

    [Fact]
    public void AGameThatCannotStartShowsAMessage()
    {
        // ACRMP.exe here is a text file without the execute bit, so starting it fails.
        Put(Path.Combine(Dir, "ACRMP.exe"), "no run bit");
        Put(Path.Combine(Dir, "AnimusLauncher.ini"), "[Settings]\nSkipInitWindow=true\nBypassVPN=true\n");
        Start("AnimusLauncher.exe", "--launchedByUpdater");
        Assert.True(PlayUntil(() => Window("^Game Start Failed$", 0) != null), "no message");
    }

    [Fact]
    public void PlayStartsTheGameWhenAnAnimusVpnInterfaceIsUp()
    {
        AddGame();
        Put(Path.Combine(Dir, "AnimusLauncher.ini"), "[Settings]\nSkipInitWindow=true\nBypassVPN=false\n");
        // The network namespace takes the folder's unique name. Its interfaces, including the
        // AnimusVPN one that is brought up, are visible only to the launcher started inside it.
        string ns = Path.GetFileName(Dir);
        Run("ip", $"netns add {ns}");
        try
        {
            Process.Start(new ProcessStartInfo("ip", $"netns exec {ns} sh -c \"ip link add AnimusVPN type veth peer name p0 && ip link set AnimusVPN up && ip link set p0 up && ip link set lo up && exec mono {Dir}/AnimusLauncher.exe --launchedByUpdater\"") { UseShellExecute = false });
            Assert.NotNull(Window("^AnimusVPN: connected$"));
            Assert.True(PlayUntil(() => File.Exists(GameStarted)), "game not started");
        }
        finally
        {
            // The namespace is deleted even when an assertion fails.
            Run("ip", $"netns del {ns}");
        }
    }

    [Fact]
    public void PlayIsOffWithoutAGame()
    {
        // The test host's folder holds no game.
        using var form = new MainForm(false);
        var play = form.Controls.OfType<Button>().Single(b => b.Text == "Play");
        Assert.False(play.Enabled);
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Game: Unknown");
    }
}
