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
        Answer("^Animus Launcher$");
        Assert.True(Until(() => File.Exists(Path.Combine(Dir, "ACRMP.started"))), "game not started");
    }

    [Fact]
    public void PlayWithoutTheVpnShowsTheMessageAndStartsNothing()
    {
        AddGame();
        Put(Path.Combine(Dir, "AnimusLauncher.ini"), "[Settings]\nSkipInitWindow=true\nBypassVPN=false\n");
        Start("AnimusLauncher.exe", "--launchedByUpdater");
        Assert.NotNull(Window("^AnimusVPN: not connected$"));
        Answer("^Animus Launcher$");
        Assert.NotNull(Window("^VPN Not Connected$"));
        Assert.False(File.Exists(Path.Combine(Dir, "ACRMP.started")));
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
