/*
 * Runs the launcher for ACR against a local download server that holds a changed DataPC.forge and
 * a missing sub/Missing.forge. The tests check that the file check fetches both, that
 * SkipInitWindow skips it entirely, and that a download whose hash does not match is reported and
 * left out of place. A separate class draws DarkProgressBar to a bitmap and checks how far its
 * fill reaches.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace AnimusLauncher.Tests;

public class InitWindowTests : Host
{
    private readonly string files;

    public InitWindowTests()
    {
        files = Path.Combine(ServerRoot, "animus-acr", "files");
        Put(Path.Combine(files, "DataPC.forge"), "new data");
        Put(Path.Combine(files, "sub", "Missing.forge"), "missing data");
        Put(Path.Combine(Dir, "DataPC.forge"), "old data");
        AddGame();
        StartServer();
    }

    private void StartLauncher(bool skipInitWindow)
    {
        // BypassVPN=true lets Play start the game without any VPN interface, so each test can end
        // by starting it.
        Put(Path.Combine(Dir, "AnimusLauncher.ini"), $"[Settings]\nSkipInitWindow={skipInitWindow}\nBypassVPN=true\n");
        Start("AnimusLauncher.exe", "--launchedByUpdater");
    }

    [Fact]
    public void FetchesChangedAndMissingFilesThenTheMainWindowIsUsed()
    {
        StartLauncher(false);
        Assert.True(Until(() => File.Exists(Path.Combine(Dir, "sub", "Missing.forge"))), "missing file not fetched");
        Assert.Equal("new data", File.ReadAllText(Path.Combine(Dir, "DataPC.forge")));
        Assert.Equal("missing data", File.ReadAllText(Path.Combine(Dir, "sub", "Missing.forge")));
        Assert.True(PlayUntil(() => File.Exists(GameStarted)), "game not started");
    }

    [Fact]
    public void SkipInitWindowFetchesNothing()
    {
        StartLauncher(true);
        Assert.True(PlayUntil(() => File.Exists(GameStarted)), "game not started");
        // An empty request log shows the file check never ran.
        Assert.DoesNotContain("GET", ServerLog);
        Assert.Equal("old data", File.ReadAllText(Path.Combine(Dir, "DataPC.forge")));
    }

    [Fact]
    public void AFileThatDoesNotMatchItsHashIsReportedAndNotPutInPlace()
    {
        // The manifest lists only Missing.forge, with a hash the served file does not have. The
        // file is fetched but must then be discarded.
        Put(Path.Combine(ServerRoot, "animus-acr", "manifest.json"), "{\"files\": [{\"path\": \"sub/Missing.forge\", \"size\": 12, \"hash\": \"00\"}]}");
        StartLauncher(false);
        Answer("^Game Files Error$");
        Assert.Contains("GET /animus-acr/files/sub/Missing.forge", ServerLog);
        Assert.False(File.Exists(Path.Combine(Dir, "sub", "Missing.forge")));
        // The main window still opens once the error message is dismissed.
        Assert.NotNull(Window("^Animus Launcher$"));
    }
}

public class DarkProgressBarTests
{
    [Theory]
    [InlineData(200, 100)]
    [InlineData(0, 0)]
    public void TheBarFillsValueOverMaximumOfItsWidth(int maximum, int fillWidth)
    {
        // Value is a quarter of Maximum. With 200 it is 50, which fills 100 of the 400 pixels;
        // with 0 both are 0 and no column may show the bar colour.
        using var bar = new DarkProgressBar() { Width = 400, Height = 20, Maximum = maximum, Value = maximum / 4 };
        using var bitmap = new Bitmap(400, 20);
        bar.DrawToBitmap(bitmap, new Rectangle(0, 0, 400, 20));
        for (int x = 1; x < 399; x++)
        {
            Assert.Equal(x < fillWidth ? bar.BarColor.ToArgb() : Color.FromArgb(50, 50, 50).ToArgb(), bitmap.GetPixel(x, 10).ToArgb());
        }
    }
}
