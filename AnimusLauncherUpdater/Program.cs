/*
 * Runs as a helper that refreshes the launcher executable and its companion files from a remote
 * JSON manifest, then restarts the launcher. Main will not start unless it is given a positive
 * process id after --waitFor, and then it shows UpdaterForm, whose Shown event drives
 * CheckAndRunAsync. That method waits for the given process to exit and fetches the manifest. It
 * compares the SHA-256 of the local launcher executable with the manifest entry of the same file
 * name. On a mismatch, and with the user's consent, it downloads every listed file, verifies it
 * and moves it into place under the updater's own directory. Every outcome of that method ends by
 * starting the launcher with --launchedByUpdater and exiting the message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AnimusLauncher.Updater
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and message
        /// boxes.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Require --waitFor <pid> to ensure Updater is used only by the launcher
                int launcherPid = -1;
                // The whole argument list is scanned, so when --waitFor appears more than once,
                // the last occurrence that has a following value wins.
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--waitFor", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        // A non-numeric value makes TryParse write 0, so an argument such as
                        // "--waitFor abc" is refused by the check below.
                        int.TryParse(args[i + 1], out launcherPid);
                    }
                }

                // A missing flag keeps the initial -1. Zero and negative ids are refused as well,
                // and the process returns before any form is created.
                if (launcherPid <= 0)
                {
                    MessageBox.Show("Updater may only be started by the Animus Launcher.", "Updater Restricted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                ApplicationConfiguration.Initialize();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new UpdaterForm(launcherPid));
            }
            catch
            {
                // Any exception during startup ends the process with exit code 1 and shows
                // nothing.
                Environment.Exit(1);
            }
        }
    }

    class UpdaterForm : Form
    {
        private Label lblStatus = null!;
        private Button btnCancel = null!;
        /// <summary>
        /// This is the process id taken from --waitFor. CheckAndRunAsync waits for that process
        /// before it touches any file it may hold open.
        /// </summary>
        private int waitForPid;

        public UpdaterForm(int waitForPid)
        {
            this.waitForPid = waitForPid;
            Text = "Animus Launcher Updater";
            Width = 420;
            Height = 140;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            lblStatus = new Label() { Left = 12, Top = 12, Width = 380, Height = 40, Text = "Checking for launcher updates..." };
            Controls.Add(lblStatus);

            // The update run starts only once the window is visible, so the status label can be
            // seen. The handler is async, which keeps the UI thread free while downloads are
            // awaited.
            Shown += async (s, e) => await CheckAndRunAsync();
        }

        private async Task CheckAndRunAsync()
        {
            lblStatus.Text = "Checking for launcher updates...";

            // Manifest and file locations on the update server (ANIMUS_DOWNLOADS: its base URL)
            string downloads = Environment.GetEnvironmentVariable("ANIMUS_DOWNLOADS") ?? "https://downloads.fabrikam.example/download/";
            // The ANIMUS_DOWNLOADS value is joined by plain concatenation, so it needs a trailing
            // slash to form valid paths.
            string manifestUrl = downloads + "animus-launcher/manifest.json";
            string filesBase = downloads + "animus-launcher/files/";

            try
            {
                // Wait for launcher process to exit if waitForPid provided
                if (waitForPid > 0)
                {
                    try
                    {
                        // GetProcessById throws when the process has already exited. The empty
                        // catch then lets the update go ahead at once.
                        var p = Process.GetProcessById(waitForPid);
                        // The blocking wait runs on a pool thread and gives up after 30 seconds.
                        // After that the update goes ahead even if the process is still running.
                        await Task.Run(() => p.WaitForExit(30_000));
                    }
                    catch { }
                }

                using var http = new HttpClient();
                HttpResponseMessage resp;
                try
                {
                    // Only transport failures land here. HTTP error codes are examined after the
                    // maintenance check below.
                    resp = await http.GetAsync(manifestUrl);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to fetch update manifest:\n" + ex.Message, "Network Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    LaunchMain();
                    return;
                }

                var body = await resp.Content.ReadAsStringAsync();
                // This is the path of the request that produced the response, which reflects any
                // redirects HttpClient followed, such as a redirect to a status page.
                var finalUri = resp.RequestMessage?.RequestUri?.AbsolutePath ?? string.Empty;
                var contentType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;

                // Maintenance detection
                bool looksBad = finalUri.Contains("/status", StringComparison.OrdinalIgnoreCase)
                    || !contentType.Contains("json", StringComparison.OrdinalIgnoreCase)
                    || body.IndexOf("maintenance", StringComparison.OrdinalIgnoreCase) >= 0
                    || body.TrimStart().StartsWith("<", StringComparison.Ordinal);

                // Any one sign is enough to send the run to the maintenance message: a status
                // path, a non-JSON content type, the word "maintenance" anywhere in the body, or a
                // body starting with "<" like HTML. This check runs before the status code is
                // examined.
                if (looksBad)
                {
                    MessageBox.Show("The Fabrikam Online update server appears to be under maintenance. Please try again later.", "Updater - Maintenance", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LaunchMain();
                    return;
                }

                if (!resp.IsSuccessStatusCode)
                {
                    MessageBox.Show($"Fabrikam Online website returned {(int)resp.StatusCode} {resp.ReasonPhrase} when fetching update manifest.", "Website Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    LaunchMain();
                    return;
                }

                Manifest? manifest;
                try
                {
                    // System.Text.Json matches property names case-sensitively by default, so the
                    // manifest keys must be exactly version, files, path, hash and size. Malformed
                    // JSON is treated like an empty manifest.
                    manifest = JsonSerializer.Deserialize<Manifest>(body);
                }
                catch
                {
                    manifest = null;
                }

                if (manifest == null || manifest.files == null || manifest.files.Length == 0)
                {
                    lblStatus.Text = "No updates available.";
                    await Task.Delay(600);
                    LaunchMain();
                    return;
                }

                // Compare AnimusLauncher.exe hash only
                var appDir = AppDomain.CurrentDomain.BaseDirectory;
                var mainExePath = Path.Combine(appDir, "AnimusLauncher.exe");
                var exeName = Path.GetFileName(mainExePath);

                // Only the file name of each entry is compared, so an entry in a subfolder with
                // the same name can match. The first match is used.
                var entry = manifest.files.FirstOrDefault(f => Path.GetFileName(f.path).Equals(exeName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    lblStatus.Text = "No launcher update entry.";
                    await Task.Delay(600);
                    LaunchMain();
                    return;
                }

                // ComputeSHA256 returns an empty string when the file cannot be read. That value
                // equals only an entry whose hash is also empty.
                var currentHash = ComputeSHA256(mainExePath);
                if (string.Equals(currentHash, entry.hash, StringComparison.OrdinalIgnoreCase))
                {
                    lblStatus.Text = "Launcher is up to date.";
                    await Task.Delay(600);
                    LaunchMain();
                    return;
                }

                // Prompt user to download update
                string manifestVersion = manifest.version ?? "unknown";
                // The size shown covers every file in the manifest, because every file is
                // downloaded, not only the executable. For example, 3,145,728 bytes / 1024 / 1024
                // is shown as 3.00 MB.
                long totalBytes = manifest.files.Sum(f => f.size);
                double totalMb = totalBytes / 1024d / 1024d;
                var res = MessageBox.Show($"An update for Animus Launcher is available.\n\nVersion: {manifestVersion}\nTotal download size: {totalMb:F2} MB\nDownload now?", "Launcher Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (res != DialogResult.Yes)
                {
                    lblStatus.Text = "Update skipped.";
                    await Task.Delay(400);
                    LaunchMain();
                    return;
                }

                // Download updated files
                lblStatus.Text = "Downloading update files...";
                try
                {
                    var baseFull = Path.GetFullPath(appDir);
                    // The trailing separator makes the prefix test below exact. With a base of
                    // C:\App\, a destination such as C:\AppData\x no longer passes as being inside
                    // C:\App.
                    if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    {
                        baseFull += Path.DirectorySeparatorChar;
                    }

                    foreach (var f in manifest.files)
                    {
                        // f.path is relative like "AnimusLauncher.exe" or subfolders
                        var relative = f.path.Replace("/", Path.DirectorySeparatorChar.ToString()).Replace("\\", Path.DirectorySeparatorChar.ToString());
                        // GetFullPath resolves ".." segments, so an entry like "../x.exe" ends up
                        // outside the base and is rejected by the next check.
                        var dest = Path.GetFullPath(Path.Combine(appDir, relative));
                        // Rooted entries are refused outright, because Path.Combine would
                        // otherwise discard appDir and use them as given.
                        if (Path.IsPathRooted(relative) || !dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        {
                            // Throwing here stops the loop. Files already moved into place stay
                            // replaced, and the catch below restarts the launcher.
                            throw new Exception($"Invalid file path in update list: {f.path}");
                        }
                        var destDir = Path.GetDirectoryName(dest) ?? appDir;
                        Directory.CreateDirectory(destDir);

                        // Each download is written next to its target first, so the real file is
                        // replaced only after the full body has arrived and its hash has matched.
                        var tmp = dest + ".download";
                        var fileUrl = filesBase + f.path.Replace("\\", "/");
                        // ResponseHeadersRead streams the body into the file without buffering the
                        // whole download in memory.
                        using (var dlResp = await http.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                        {
                            dlResp.EnsureSuccessStatusCode();
                            using (var src = await dlResp.Content.ReadAsStreamAsync())
                            {
                                using (var dst = File.Create(tmp))
                                {
                                    await src.CopyToAsync(dst);
                                }

                                // Verify hash
                                if (!string.IsNullOrEmpty(f.hash))
                                {
                                    var got = ComputeSHA256(tmp);
                                    if (!string.Equals(got, f.hash, StringComparison.OrdinalIgnoreCase))
                                    {
                                        throw new Exception($"Hash mismatch for {relative}: expected {f.hash}, got {got}");
                                    }
                                }

                                // Move into place (overwrite). Updater is running as a separate process so
                                // it should be able to replace the launcher binary after the main process
                                // exits. If the file is still locked, fall back to copy-and-delete.
                                try
                                {
                                    // File.Move does not overwrite in this overload, so any
                                    // existing file is deleted first.
                                    if (File.Exists(dest)) File.Delete(dest);
                                    File.Move(tmp, dest);
                                }
                                catch (Exception moveEx)
                                {
                                    // Fallback: copy the downloaded file over the destination and remove tmp
                                    try
                                    {
                                        // If the delete or move fails, copying with overwrite and
                                        // then removing the temporary file is tried. Only when
                                        // both attempts fail is the file treated as a failed
                                        // update.
                                        File.Copy(tmp, dest, overwrite: true);
                                        File.Delete(tmp);
                                    }
                                    catch (Exception copyEx)
                                    {
                                        throw new Exception($"Failed to move downloaded file into place: {moveEx.Message}; fallback: {copyEx.Message}");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to download update files: " + ex.Message, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Update failed.";
                    await Task.Delay(600);
                    LaunchMain();
                    return;
                }

                // Start main launcher
                try
                {
                    // After a successful update the launcher is started directly rather than
                    // through LaunchMain, so a start failure is shown to the user instead of being
                    // ignored.
                    var psi = new ProcessStartInfo(mainExePath) { UseShellExecute = true, Arguments = "--launchedByUpdater" };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to launch main launcher: " + ex.Message, "Launcher Start Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Exit updater
                Application.Exit();
            }
            catch
            {
                // Catches anything not handled above, such as a failed read of the manifest body,
                // and still hands control back to the launcher.
                lblStatus.Text = "Update check failed.";
                await Task.Delay(600);
                LaunchMain();
            }
        }

        /// <summary>
        /// Starts the launcher executable from the updater's directory if it exists, ignoring any
        /// error. The finally block always ends the message loop, so the updater closes whether or
        /// not the launcher started.
        /// </summary>
        private void LaunchMain()
        {
            try
            {
                try
                {
                    var main = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnimusLauncher.exe");
                    if (File.Exists(main))
                    {
                        try
                        {
                            var psi = new ProcessStartInfo(main) { UseShellExecute = true, Arguments = "--launchedByUpdater" };
                            Process.Start(psi);
                        }
                        catch { }
                    }
                }
                catch { }
            }
            finally
            {
                try { Application.Exit(); } catch { }
            }
        }

        /// <summary>
        /// Returns the hash as 64 uppercase hex characters with the dashes of BitConverter removed,
        /// so "AB-CD" becomes "ABCD". Callers compare case-insensitively, and any I/O error yields
        /// an empty string.
        /// </summary>
        private static string ComputeSHA256(string filePath)
        {
            try
            {
                using var sha = SHA256.Create();
                using var stream = File.OpenRead(filePath);
                var hashBytes = sha.ComputeHash(stream);
                return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors the manifest JSON. The lower-case property names are what the default
        /// case-sensitive deserializer matches against the keys.
        /// </summary>
        private class Manifest
        {
            public string? version { get; set; }
            public ManifestFile[]? files { get; set; }
        }

        private class ManifestFile
        {
            /// <summary>
            /// The path is relative to the updater's directory and may use either slash. It is also
            /// appended to the files base URL to form the download address.
            /// </summary>
            public string path { get; set; } = string.Empty;
            public string hash { get; set; } = string.Empty;
            public long size { get; set; }
        }
    }
}
