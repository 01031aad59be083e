/*
 * Starts the launcher and shows a small window that launches the game. Main first decides whether
 * to hand off to AnimusLauncherUpdater.exe, then waits for any process named by --waitFor. Next it
 * holds a named mutex so only one launcher runs, reads [Settings] from AnimusLauncher.ini, stores
 * BypassVPN in AnimusVPN.BypassVpn and runs MainForm until it closes, then releases the mutex.
 * MainForm works out which game sits beside the launcher, shows the game and VPN state, and on
 * Play starts the game once the VPN check passes or is bypassed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Principal;

namespace AnimusLauncher;

/// <summary>
/// Represents the manifest file.
/// </summary>
public class Manifest
{
    /// <summary>
    /// The lowercase property names bind to lowercase JSON keys of the same spelling, since
    /// System.Text.Json matches names case-sensitively by default.
    /// </summary>
    public FileEntry[] files { get; set; }
    public string version { get; set; }
}

public class FileEntry
{
    public string path { get; set; }
    public long size { get; set; }
    public string hash { get; set; }
}

/// <summary>
/// Custom ProgressBar for Dark Mode.
/// </summary>
public class DarkProgressBar : ProgressBar
{
    // Default to a light blue color for visibility
    public Color BarColor { get; set; } = Color.FromArgb(100, 200, 255);

    public DarkProgressBar()
    {
        // UserPaint makes WinForms call OnPaint instead of drawing the native themed bar, so the
        // custom colors take effect.
        this.SetStyle(ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Background (Dark Gray)
        e.Graphics.Clear(Color.FromArgb(50, 50, 50));
        
        // This is the filled fraction. For example, Value 30 with Maximum 120 gives 0.25, so a
        // 200-pixel-wide bar fills 50 pixels.
        double scaleFactor = (double)Value / Maximum;
        // At zero no fill is drawn, leaving only the background and border.
        if (scaleFactor > 0)
        {
            Rectangle rect = new Rectangle(0, 0, (int)(Width * scaleFactor), Height);
            using (Brush b = new SolidBrush(BarColor))
            {
                e.Graphics.FillRectangle(b, rect);
            }
        }
        
        // Border
        using (Pen p = new Pen(Color.FromArgb(80, 80, 80)))
        {
            // The size is reduced by one because a 1-pixel pen draws one pixel past the given
            // width and height, which would push the right and bottom edges outside the control.
            e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}


static class Program
{
    // Named to be consistent with other code referencing Program.AppMutex / Program.AppOwnsMutex
    public static Mutex? AppMutex;
    /// <summary>
    /// This is set only when this process created the mutex. Main itself releases through its local
    /// ownsMutex.
    /// </summary>
    public static bool AppOwnsMutex = false;

    [STAThread]
    static void Main()
    {
        // Check for existing instance so we don't spawn updater for a second copy.
        try
        {
            var cmdArgs = Environment.GetCommandLineArgs();
            bool launchedByUpdaterEarly = false;
            foreach (var a in cmdArgs)
            {
                // Scanning the arguments early decides whether the updater hand-off below is
                // skipped.
                if (string.Equals(a, "--launchedByUpdater", StringComparison.OrdinalIgnoreCase)) { launchedByUpdaterEarly = true; break; }
            }

            if (!launchedByUpdaterEarly)
            {
                // If no other instance is running and we were not launched by the updater, start the updater
                try
                {
                    string currentProcName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                    // Other instances are found by process name, taken from this executable's file
                    // name, so a copy running under another name is not counted.
                    var others = Process.GetProcessesByName(currentProcName);
                    bool isOther = false;
                    foreach (var op in others)
                    {
                        if (op.Id != Process.GetCurrentProcess().Id) { isOther = true; break; }
                    }

                    // Only a first instance starts the updater. It passes its own process id after
                    // --waitFor so the updater can wait for this process.
                    if (!isOther)
                    {
                        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                        string updaterExe = Path.Combine(exeDir, "AnimusLauncherUpdater.exe");
                        if (File.Exists(updaterExe))
                        {
                            var startUpdater = new ProcessStartInfo(updaterExe) { UseShellExecute = true, Arguments = $"--waitFor {Process.GetCurrentProcess().Id}" };
                            try
                            {
                                var p = Process.Start(startUpdater);
                                // Returning here ends Main before the mutex is taken, so this
                                // exiting process never blocks the next launch.
                                if (p != null) return; // updater spawned: exit this process silently
                                else MessageBox.Show("Failed to start updater executable: " + updaterExe, "Updater Start Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Failed to start updater executable: " + ex.Message, "Updater Start Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }
                catch { }
            }

            // Also support parent/child waiting behavior
            try
            {
                // For every --waitFor followed by a positive integer, such as "--waitFor 1234",
                // this waits up to 30 seconds for that process to exit. A bad number or a vanished
                // process is ignored. This runs whether or not the updater path was taken.
                for (int i = 0; i < cmdArgs.Length; i++) {
                    if (string.Equals(cmdArgs[i], "--waitFor", StringComparison.OrdinalIgnoreCase) && i + 1 < cmdArgs.Length) {
                        if (int.TryParse(cmdArgs[i + 1], out int pid) && pid > 0) {
                            try {
                                var parent = Process.GetProcessById(pid);
                                parent.WaitForExit(30000);
                            } catch { }
                        }
                    }
                }
            } catch { }
        }
        catch { }

        Mutex? mutex = null;
        bool ownsMutex = false;
        try
        {
            // Try to create/open the named mutex in a loop so the popup doesn't retrigger repeatedly.
            while (true)
            {
                bool createdNew = false;
                try
                {
                    // With initiallyOwned true and createdNew true, this thread owns the mutex. If
                    // the name already exists, createdNew is false, ownership is not gained, and
                    // only a handle is kept. A thrown exception is treated as an existing
                    // instance.
                    mutex = new Mutex(true, "AnimusLauncher_Singleton_Mutex_v1", out createdNew);
                }
                catch
                {
                    createdNew = false; // assume existing
                }

                if (createdNew)
                {
                    ownsMutex = true;
                    AppMutex = mutex;
                    AppOwnsMutex = true;
                    break;
                }

                // An instance seems to exist. Ask the user what to do.
                var res = MessageBox.Show("Animus Launcher is already running.\n\nClick 'Yes' to Force Quit the running launcher and any running game processes, then restart.\nClick 'No' to cancel.", "Already Running", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Two confirmations are needed before any process is killed. Either refusal
                // disposes the handle and exits without showing a form.
                if (res == DialogResult.Yes)
                {
                    var confirm = MessageBox.Show("Are you sure you want to force quit the running launcher and game? This will terminate processes and may cause data loss.", "Confirm Force Quit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirm == DialogResult.Yes)
                    {
                        // Force Quit Logic
                        try
                        {
                            // Every other process with this launcher's name is killed, then every
                            // process with one of the listed game names. Kill failures are
                            // swallowed, so a survivor makes the next loop pass show the prompt
                            // again.
                            var currentProcName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                            var others = Process.GetProcessesByName(currentProcName);
                            foreach (var op in others) {
                                try { if (op.Id != Process.GetCurrentProcess().Id) op.Kill(); } catch { }
                            }
                            // Also kill known game processes if any
                            var gameProcs = new[] { "ACRMP", "ACBMP", "ACRSP", "ACBSP" };
                            foreach (var gp in gameProcs) {
                                var procs = Process.GetProcessesByName(gp);
                                foreach (var p in procs) {
                                    try { p.Kill(); } catch { }
                                }
                            }
                        }
                        catch { }
                        
                        // Close our handle to the old mutex if we have one
                        try { mutex?.Dispose(); } catch { }
                        
                        // Small wait to allow termination
                        Thread.Sleep(1000); 
                        // Loop back to retry creation
                        continue; 
                    }
                    else
                    {
                        // User cancelled the force quit
                        try { mutex?.Dispose(); } catch { }
                        return;
                    }
                }
                else
                {
                    // User cancelled
                    try { mutex?.Dispose(); } catch { }
                    return;
                }
            }
        }
        catch
        {
            // Any unexpected failure while taking the mutex aborts startup.
            try { mutex?.Dispose(); } catch { }
            return;
        }

        ApplicationConfiguration.Initialize();

        // Read configuration file for settings
        string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnimusLauncher.ini");
        bool skipInitWindow = false;
        bool bypassVpn = false;

        try
        {
            if (File.Exists(configPath))
            {
                string[] lines = File.ReadAllLines(configPath);
                // The first line equal to [Settings], ignoring case and surrounding spaces, starts
                // the section. The section ends at the next line beginning with "[".
                int settingsIdx = Array.FindIndex(lines, l => l.Trim().Equals("[Settings]", StringComparison.OrdinalIgnoreCase));
                if (settingsIdx >= 0)
                {
                    for (int i = settingsIdx + 1; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim();
                        if (string.IsNullOrEmpty(line)) continue;
                        if (line.StartsWith("[")) break;

                        // Splitting into at most two parts lets the value itself contain "=". For
                        // example, "BypassVPN = True" gives key BypassVPN and value True, which
                        // parses to true.
                        var parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length != 2) continue;
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();
                        // A failed TryParse sets the flag to false, and a later duplicate key
                        // overrides an earlier one.
                        if (key.Equals("SkipInitWindow", StringComparison.OrdinalIgnoreCase)) bool.TryParse(val, out skipInitWindow);
                        if (key.Equals("BypassVPN", StringComparison.OrdinalIgnoreCase)) bool.TryParse(val, out bypassVpn);
                    }
                }
            }
        }
        catch { }

        // This must happen before MainForm is constructed, because the constructor reads
        // BypassVpn.
        AnimusVPN.BypassVpn = bypassVpn;

        try
        {
            // Run blocks until the main form closes, and only then does the finally block release
            // the mutex.
            Application.Run(new MainForm(skipInitWindow));
        }
        finally
        {
            // The release runs on the same thread that acquired the mutex, as ReleaseMutex
            // requires.
            if (ownsMutex && mutex != null) { try { mutex.ReleaseMutex(); } catch { } try { mutex.Dispose(); } catch { } }
        }
    }

    /// <summary>
    /// Computes SHA256 hash of a file.
    /// </summary>
    public static string ComputeSHA256(string filePath)
    {
        // Any failure, such as a missing or locked file, returns an empty string instead of
        // throwing.
        try
        {
            using (var sha256 = SHA256.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hashBytes = sha256.ComputeHash(stream);
                    // BitConverter produces dash-separated uppercase pairs such as "AB-CD".
                    // Removing the dashes leaves 64 uppercase hex characters for the 32-byte
                    // digest.
                    return BitConverter.ToString(hashBytes).Replace("-", "");
                }
            }
        }
        catch
        {
            return string.Empty;
        }
    }
}

public enum GameType
{
    Unknown,
    ACR,
    ACB
}

internal static class NativeMethods
{
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing. OnHandleCreated ignores it, so a
    /// failure leaves the default title bar.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    public static extern int SetWindowTheme(IntPtr hwnd, string? pszSubAppName, string? pszSubIdList);

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
}

public class MainForm : Form
{
    private readonly string gameDir = AppDomain.CurrentDomain.BaseDirectory;
    private readonly GameType game;

    public MainForm(bool skipInitWindow)
    {
        // ACRMP.exe is checked first, so a folder holding both executables is treated as ACR.
        game = File.Exists(Path.Combine(gameDir, "ACRMP.exe")) ? GameType.ACR
            : File.Exists(Path.Combine(gameDir, "ACBMP.exe")) ? GameType.ACB
            : GameType.Unknown;
        // The VPN state is read once at construction, so the label does not update later. Play
        // checks the connection again when clicked.
        string vpnState = AnimusVPN.BypassVpn ? "bypassed (BypassVPN=true)" : AnimusVPN.IsConnected() ? "connected" : "not connected";

        Text = "Animus Launcher";
        Width = 420;
        Height = 180;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(50, 50, 50);
        ForeColor = Color.White;

        Controls.Add(new Label() { Left = 12, Top = 12, Width = 380, Height = 20, Text = "Game: " + game });
        Controls.Add(new Label() { Left = 12, Top = 36, Width = 380, Height = 20, Text = "AnimusVPN: " + vpnState });
        // Play is disabled for Unknown, so Play only runs for ACR or ACB. The two-way choice of
        // executable in Play relies on this.
        var btnPlay = new Button() { Left = 12, Top = 70, Width = 120, Height = 32, Text = "Play", Enabled = game != GameType.Unknown, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(80, 80, 80) };
        btnPlay.FlatAppearance.BorderColor = Color.FromArgb(100, 200, 255);
        btnPlay.Click += (s, e) => Play();
        Controls.Add(btnPlay);

        Shown += (s, e) =>
        {
            // Shown fires once, after the form is first displayed. The InitWindow is modal, owned
            // by this form, and disposed when it closes.
            if (skipInitWindow || game == GameType.Unknown) return;
            using var init = new InitWindow(game);
            init.ShowDialog(this);
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (PlatformHelper.IsWindows)
        {
            // DWMWA_USE_IMMERSIVE_DARK_MODE: a dark title bar.
            int dark = 1;
            // This runs after base.OnHandleCreated so Handle refers to the real window. A value of
            // 1 turns the dark title bar on.
            NativeMethods.DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        }
    }

    private void Play()
    {
        // The check is repeated at click time because the VPN may have connected or dropped since
        // the form opened.
        if (!AnimusVPN.BypassVpn && !AnimusVPN.IsConnected())
        {
            MessageBox.Show("AnimusVPN is not connected. Connect it before playing, or set BypassVPN=true under [Settings] in AnimusLauncher.ini.", "VPN Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string gameExe = Path.Combine(gameDir, game == GameType.ACR ? "ACRMP.exe" : "ACBMP.exe");
        try
        {
            // WorkingDirectory is set to the launcher folder so the game resolves its relative
            // files there. The launcher stays open after starting it.
            Process.Start(new ProcessStartInfo(gameExe) { UseShellExecute = true, WorkingDirectory = gameDir });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to start the game: " + ex.Message, "Game Start Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
