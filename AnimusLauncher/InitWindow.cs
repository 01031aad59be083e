/*
 * Shows a small dialog that, once displayed, downloads a JSON manifest for the chosen game from
 * ANIMUS_DOWNLOADS (or a built-in address) and walks its entries in order. For each entry it
 * resolves a destination under the program's folder and compares that file's SHA-256 with the
 * manifest hash. When they differ, it fetches the server copy, verifies it and swaps it in. The
 * first failure stops the walk and is shown in a message box, and the dialog closes either way.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AnimusLauncher;

/// <summary>
/// Checks the game's files against the download server's manifest and fetches those that are
/// missing or changed, before the main window is used.
/// </summary>
public class InitWindow : Form
{
    private Label lblStatus = null!;
    private DarkProgressBar progressBar = null!;
    private readonly string gameFolder;

    public InitWindow(GameType game)
    {
        // The trailing slash matters because this folder is appended to the download base and then
        // directly followed by "manifest.json" or "files/".
        gameFolder = game == GameType.ACR ? "animus-acr/" : "animus-acb/";
        Text = "Animus Launcher - Checking Game Files";
        Width = 420;
        Height = 140;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(50, 50, 50);
        ForeColor = Color.White;

        lblStatus = new Label() { Left = 12, Top = 12, Width = 380, Height = 20, Text = "Checking game files..." };
        progressBar = new DarkProgressBar() { Left = 12, Top = 40, Width = 380, Height = 20 };
        Controls.Add(lblStatus);
        Controls.Add(progressBar);

        // Checking starts on Shown so the window is painted before the work begins. Because
        // CheckFilesAsync catches its own errors, Close runs after success and failure alike.
        Shown += async (s, e) =>
        {
            await CheckFilesAsync();
            Close();
        };
    }

    private async Task CheckFilesAsync()
    {
        string filesUrl = (Environment.GetEnvironmentVariable("ANIMUS_DOWNLOADS") ?? "https://downloads.fabrikam.example/download/") + gameFolder;
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var baseFull = Path.GetFullPath(dir);
        // The trailing separator keeps the prefix test below from accepting a sibling folder whose
        // name merely begins with the same text.
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            baseFull += Path.DirectorySeparatorChar;
        }

        try
        {
            using var http = new HttpClient();
            var manifest = JsonSerializer.Deserialize<Manifest>(await http.GetStringAsync(filesUrl + "manifest.json"))!;
            progressBar.Maximum = manifest.files.Length;
            foreach (var f in manifest.files)
            {
                // Both separator kinds are normalised, so "sub/Missing.forge" and
                // "sub\Missing.forge" both become base + "sub" + separator + "Missing.forge". An
                // entry such as "../x" resolves outside base and is rejected.
                var relative = f.path.Replace("/", Path.DirectorySeparatorChar.ToString()).Replace("\\", Path.DirectorySeparatorChar.ToString());
                var dest = Path.GetFullPath(Path.Combine(dir, relative));
                if (Path.IsPathRooted(relative) || !dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"Invalid file path in file list: {f.path}");
                }

                lblStatus.Text = "Checking " + f.path;
                if (!string.Equals(Program.ComputeSHA256(dest), f.hash, StringComparison.OrdinalIgnoreCase))
                {
                    lblStatus.Text = "Downloading " + f.path;
                    var data = await http.GetByteArrayAsync(filesUrl + "files/" + f.path.Replace("\\", "/"));
                    // The download goes to a ".download" file beside the target and is hashed
                    // again. A bad transfer is deleted there and the existing file stays as it
                    // was.
                    var tmp = dest + ".download";
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.WriteAllBytes(tmp, data);
                    var got = Program.ComputeSHA256(tmp);
                    if (!string.Equals(got, f.hash, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(tmp);
                        throw new Exception($"Hash mismatch for {f.path}: expected {f.hash}, got {got}");
                    }
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                }
                // The bar advances once per entry, whether checked or fetched, against a Maximum
                // equal to the entry count.
                progressBar.Value++;
            }
            lblStatus.Text = "Game files are up to date.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to check the game files: " + ex.Message, "Game Files Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
