/*
 * Checks a client folder against a JSON release manifest, downloads and verifies changed files,
 * installs them with a per-file backup, and then starts the client executable. Main parses the
 * arguments, takes a per-folder mutex and either runs Update headless (check-only) or drives it
 * from a small form on a worker thread. Update goes through LoadConfig, manifest validation,
 * staging, install and rollback. Target and CheckedUrl gate every manifest path and URL.
 * InstalledProblem and RecordVerifiedAssets share an integrity record for the essential files,
 * which decides whether playing without updating is allowed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Every member is static, and Main must set Root and ConfigPath before any other method runs,
/// because path checks and file access are built on them.
/// </summary>
public static class OrbitLauncher {
    /// <summary>
    /// Raises the serializer's length limit to 16 × 1024 × 1024 characters so large manifests can
    /// be read; it is shared by every read and write of JSON here.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
    /// <summary>
    /// One token source is shared by the Cancel button, form closing and the download and install
    /// loops. It is never reset, so after one cancel every later check in this process throws.
    /// </summary>
    private static readonly CancellationTokenSource DownloadCancellation = new CancellationTokenSource();
    /// <summary>
    /// Root is a full path with no trailing separator (Main trims it), which Target relies on when
    /// it appends a separator for its prefix check.
    /// </summary>
    private static string Root, ConfigPath;
    /// <summary>
    /// Set only by the --allow-local-http argument; it lets CheckedUrl accept plain http to a
    /// loopback host.
    /// </summary>
    private static bool AllowLocalHttp;
    /// <summary>
    /// The ten files whose presence, size and hash decide whether the installed client may start;
    /// InstalledProblem and RecordVerifiedAssets both require exactly this set.
    /// </summary>
    private static readonly string[] EssentialFiles = new[] {
        "NorneTro.exe", "NorneTro.dll", "init.lua", "libEGL.dll", "libGLESv2.dll", "d3dcompiler_47.dll",
        "data/things/860/Tibia.dat", "data/things/860/Tibia.spr",
        "data/things/860/Tibia.otfi", "data/things/860/items.otb"
    };

    /// <summary>
    /// Win32 imports used by ProcessImage to read the full executable path of another process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int length);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns null when the install is usable, otherwise a message. Each essential file must exist
    /// and be non-empty, and if an integrity record exists, each must also match its recorded size
    /// and SHA-256. Without a record only presence and length are checked.
    /// </summary>
    private static string InstalledProblem() {
        try {
            foreach (var relative in EssentialFiles) {
                var path = Target(relative);
                if (!File.Exists(path) || new FileInfo(path).Length == 0) return "Missing or empty client file: " + relative;
            }
            // The record is written by RecordVerifiedAssets; any parse or read failure inside this
            // block gives the generic verification message, not the outer one.
            var assetPath = Path.Combine(Root, ".orbit-updater", "asset-set.json");
            if (File.Exists(assetPath)) {
                try {
                    var record = Json.Deserialize<Release>(File.ReadAllText(assetPath));
                    // The record must list exactly as many entries as there are essential files,
                    // so a record holding other entries is treated as incomplete.
                    if (record == null || record.files == null || record.files.Count != EssentialFiles.Length)
                        return "The client integrity record is incomplete.";
                    foreach (var relative in EssentialFiles) {
                        // Matching is by exact, case-sensitive path, so an entry whose path
                        // differs only in case counts as missing.
                        var expected = record.files.Find(delegate(ReleaseFile f) { return f.path == relative; });
                        var path = Target(relative);
                        if (expected == null || new FileInfo(path).Length != expected.size ||
                            !Hash(path).Equals(expected.sha256, StringComparison.OrdinalIgnoreCase))
                            return "Client file failed its saved integrity check: " + relative;
                    }
                } catch (Exception) { return "The saved client files could not be verified."; }
            }
            return null;
        } catch (Exception e) { return "Orbit could not read its client files: " + e.Message; }
    }

    /// <summary>
    /// Saves the manifest entries for the essential files as the integrity record. If the release
    /// lacks any one of them, it returns without touching the existing record.
    /// </summary>
    private static void RecordVerifiedAssets(Release release) {
        var files = new List<ReleaseFile>();
        foreach (var relative in EssentialFiles) {
            var entry = release.files.Find(delegate(ReleaseFile f) { return f.path == relative; });
            if (entry == null) return;
            files.Add(entry);
        }
        var destination = Path.Combine(Root, ".orbit-updater", "asset-set.json");
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // Writing to a .pending file first means a failed write never leaves a half-written record
        // in place.
        var pending = destination + ".pending";
        File.WriteAllText(pending, Json.Serialize(new Release { schemaVersion = 1, version = release.version, files = files }));
        // File.Replace swaps in the new record when one exists; File.Move is used for the first
        // record, since Replace needs an existing destination.
        if (File.Exists(destination)) File.Replace(pending, destination, null); else File.Move(pending, destination);
    }

    /// <summary>
    /// Opens the process with only the limited query right and returns its full image path. It
    /// throws Win32Exception when the process cannot be opened or queried, and the handle is always
    /// closed.
    /// </summary>
    private static string ProcessImage(Process process) {
        const uint ProcessQueryLimitedInformation = 0x1000;
        IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
        if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            // 32768 characters covers long Windows paths; length goes in as the buffer size and
            // comes back as the written length.
            var path = new StringBuilder(32768);
            int length = path.Capacity;
            if (!QueryFullProcessImageName(handle, 0, path, ref length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return path.ToString();
        } finally { CloseHandle(handle); }
    }

    /// <summary>
    /// Hex-encodes the SHA-256 of the file in lower case: BitConverter gives pairs like "AB-CD", so
    /// removing dashes and lowering yields 64 characters to compare against the manifest.
    /// </summary>
    private static string Hash(string path) { using (var sha256 = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Only absolute URLs are accepted; https always passes, and http passes only when
    /// AllowLocalHttp is set and the host is loopback. Anything else throws.
    /// </summary>
    private static Uri CheckedUrl(string value) { var uri = new Uri(value, UriKind.Absolute); if (uri.Scheme != "https" && !(AllowLocalHttp && uri.Scheme == "http" && uri.IsLoopback)) throw new InvalidDataException("Update files must use HTTPS."); return uri; }
    /// <summary>
    /// Maps a manifest path to a full path under Root or throws. It rejects backslashes, colons, a
    /// leading slash and query, fragment or NUL characters, then checks the path against a list of
    /// allowed prefixes and names.
    /// </summary>
    private static string Target(string relative) {
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") ||
            relative.IndexOfAny(new[] {'?','#','\0'}) >= 0) throw new InvalidDataException("Invalid update path.");
        // Each slash-separated part must be non-empty and not "." or "..", so "data//x" and
        // "data/../x" both fail here.
        foreach (var part in relative.Split('/')) if (part == ".." || part == "." || part.Length == 0) throw new InvalidDataException("Invalid update path.");
        // The path is accepted only if it lies under one of the listed folders or equals one of
        // the listed top-level files. For example "data/things/860/Tibia.spr" passes, while
        // "readme.txt" reaches the throw below.
        bool protectedPath = relative.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith("modules/", StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith("layouts/", StringComparison.OrdinalIgnoreCase) ||
            relative == "init.lua" || relative == "NorneTro.exe" || relative == "NorneTro.dll" ||
            relative == "libEGL.dll" || relative == "libGLESv2.dll" || relative == "d3dcompiler_47.dll";
        if (!protectedPath) throw new InvalidDataException("Update targets a protected path: " + relative);
        // Even after the text checks, the resolved full path must start with Root plus a
        // separator, so it lies strictly inside the folder.
        string target = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update escapes client folder.");
        // Walks from the target up to and including Root, rejecting any existing file or folder
        // that is a reparse point, so a link inside the tree cannot redirect writes.
        for (string current = target; current != null && current.Length >= Root.Length; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Update path contains a filesystem link: " + relative);
        return target;
    }
    /// <summary>
    /// Every download client gets the same User-Agent header; callers dispose it.
    /// </summary>
    private static WebClient Client() { var client = new OrbitWebClient(); client.Headers[HttpRequestHeader.UserAgent] = "OrbitLauncher/1.0"; return client; }
    /// <summary>
    /// A process counts as the client only if its name matches and its full image path equals Root
    /// plus the executable, so same-named programs in other folders are ignored. Any failure
    /// reading a path is turned into an IOException asking the user to close the client.
    /// </summary>
    private static bool ClientRunning(string executable) {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            using (process) { try { if (string.Equals(ProcessImage(process), Path.Combine(Root, executable), StringComparison.OrdinalIgnoreCase)) return true; } catch { throw new IOException("Close the Orbit client before updating."); } }
        return false;
    }
    /// <summary>
    /// Copies the running launcher over data/updater/OrbitLauncher.exe when that copy exists and
    /// has an older file version. An unparseable installed version counts as 0.0, and an
    /// unparseable running version skips the copy.
    /// </summary>
    private static void PreserveOptionalLauncher() {
        string installed = Target("data/updater/OrbitLauncher.exe");
        if (!File.Exists(installed)) return;
        string running = Assembly.GetExecutingAssembly().Location;
        Version installedVersion;
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(installed).FileVersion, out installedVersion)) installedVersion = new Version(0, 0);
        Version runningVersion;
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(running).FileVersion, out runningVersion)) return;
        if (installedVersion >= runningVersion) return;
        string replacement = installed + ".optional-pending";
        // Copying to a side file and then using File.Replace means the installed copy is swapped
        // in one step and never left partly written.
        File.Copy(running, replacement, true);
        File.Replace(replacement, installed, null);
    }
    /// <summary>
    /// Reads OrbitLauncher.json from Root. When it is absent, it writes defaults, but only if the
    /// client executable is present, since otherwise the launcher is not inside a client folder.
    /// </summary>
    private static LauncherConfig LoadConfig() {
        if (!File.Exists(ConfigPath)) {
            if (!File.Exists(Path.Combine(Root, "NorneTro.exe")))
                throw new FileNotFoundException("Move OrbitLauncher.exe into your extracted Orbit client folder, beside NorneTro.exe, then reopen it. You can also download and extract the complete Orbit client.");
            var defaults = new LauncherConfig { manifestUrl = "https://updates.example/index.php/updateclient?manifest=1", executable = "NorneTro.exe" };
            // The defaults go to a uniquely named file that is moved into place only if the config
            // is still absent. The finally block removes the temporary file whenever the move did
            // not happen.
            var recoveredPath = ConfigPath + ".recover-" + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllText(recoveredPath, Json.Serialize(defaults));
                if (!File.Exists(ConfigPath)) File.Move(recoveredPath, ConfigPath);
            } finally { if (File.Exists(recoveredPath)) File.Delete(recoveredPath); }
        }
        var config = Json.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath));
        // The executable name must be exactly the fixed client name, and the manifest URL must
        // pass CheckedUrl, so a config cannot point the launcher elsewhere.
        if (config == null || config.executable != "NorneTro.exe" || string.IsNullOrWhiteSpace(config.manifestUrl)) throw new InvalidDataException("Invalid launcher configuration: " + ConfigPath);
        CheckedUrl(config.manifestUrl); return config;
    }
    /// <summary>
    /// Returns the release version after an install or up-to-date check, or "installed" when the
    /// client is already running or the update is declined and the installed files are usable. It
    /// reports status and percent through progress and asks approveUpdate before downloading
    /// anything.
    /// </summary>
    private static string Update(Action<string,int> progress, Func<string, bool> approveUpdate) {
        // A client from this folder already running means no update is attempted; the caller then
        // starts another instance.
        var config = LoadConfig(); if (ClientRunning(config.executable)) { progress("Opening another Orbit client", 100); return "installed"; }
        progress("Checking Orbit for updates...", 0); Release release;
        using (var client = Client()) release = Json.Deserialize<Release>(client.DownloadString(CheckedUrl(config.manifestUrl)));
        // The manifest must have schema 1, a version and between 1 and 100000 file entries.
        if (release == null || release.schemaVersion != 1 || string.IsNullOrWhiteSpace(release.version) || release.files == null || release.files.Count == 0 || release.files.Count > 100000)
            throw new InvalidDataException("The update address did not return a valid Orbit release manifest.");
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var changes = new List<ReleaseFile>();
        foreach (var file in release.files) {
            // Every entry is checked through Target and CheckedUrl before any download, so one bad
            // entry aborts the whole update.
            string target = Target(file.path); CheckedUrl(file.url);
            // Paths must be unique ignoring case, hashes must be 64 hex digits, and sizes must lie
            // between 0 and int.MaxValue.
            if (!seenPaths.Add(file.path) || file.sha256 == null || !Regex.IsMatch(file.sha256, "^[a-fA-F0-9]{64}$") || file.size < 0 || file.size > int.MaxValue)
                throw new InvalidDataException("Invalid file entry in update manifest.");
            // An entry is queued when its target is missing, differs in size or differs in hash;
            // the size test runs first so most unchanged files are not hashed twice.
            if (!File.Exists(target) || new FileInfo(target).Length != file.size || !Hash(target).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) changes.Add(file);
        }
        // With nothing to change, the integrity record is refreshed from this manifest so
        // InstalledProblem can verify the files later.
        if (changes.Count == 0) {
            RecordVerifiedAssets(release);
            progress("Orbit is up to date", 100); return release.version;
        }
        // When the user declines, playing is allowed only if the installed essential files pass
        // InstalledProblem; otherwise the decline becomes an error asking for the repair.
        if (!approveUpdate(release.version)) {
            var problem = InstalledProblem();
            if (problem != null) throw new FileNotFoundException(problem + "\nChoose Yes to download and repair Orbit before playing.");
            progress("Opening your installed Orbit client", 100); return "installed";
        }
        // Checked again after the prompt, since the user may have started the client while it was
        // open.
        if (ClientRunning(config.executable)) throw new IOException("Close Orbit using X, then Force Exit, and launch the updater again.");
        // Each run gets its own transaction folder, named by UTC time plus a GUID, holding the
        // staged downloads and the backups of replaced files.
        string tx = Path.Combine(Root, ".orbit-updater", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        string staged = Path.Combine(tx, "staged"), backup = Path.Combine(tx, "backup"); Directory.CreateDirectory(staged);
        var installed = new List<ReleaseFile>(); var backedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            // Download progress spans 5 to 75 percent. For example, with 4 changes the label for
            // the second file (i = 1) shows 5 + 70 × 1 / 4 = 22.
            long totalBytes = 0; foreach (var change in changes) totalBytes += change.size; long completedBytes = 0;
            for (int i = 0; i < changes.Count; i++) {
                DownloadCancellation.Token.ThrowIfCancellationRequested(); var file = changes[i];
                progress("Downloading " + (i + 1) + " of " + changes.Count + "\n" + file.path, 5 + (int)(70.0 * i / changes.Count));
                string temp = Path.Combine(staged, file.path.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(temp));
                // The cache file name depends only on the expected hash, so a cancelled or failed
                // run leaves it where a later run for the same file looks.
                string cached = Path.Combine(Root, ".orbit-updater", "download-cache", file.sha256.ToLowerInvariant() + ".part");
                OrbitAssetDownload.Fetch(CheckedUrl(file.url), cached, file.size, file.sha256, delegate (long received, string detail) {
                    string total = (received / 1048576.0).ToString("0.0") + " / " + (file.size / 1048576.0).ToString("0.0") + " MB";
                    // Byte-based overall progress: with 200 total bytes, 100 done and 50 received,
                    // it gives 5 + 70 × 150 / 200 = 57; zero total bytes jumps straight to 75.
                    int overall = totalBytes == 0 ? 75 : (int)(5 + 70.0 * (completedBytes + received) / totalBytes);
                    progress("Downloading " + (i + 1) + " of " + changes.Count + " - " + file.path + "\n" + total + "\n" + detail, overall);
                }, DownloadCancellation.Token, new OrbitDownloadPolicy());
                // The staged copy is hashed again after copying; a mismatch aborts before any
                // client file is touched.
                File.Copy(cached, temp, true);
                if (new FileInfo(temp).Length != file.size || !Hash(temp).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Verification failed: " + file.path + ". No client files were installed.");
                completedBytes += file.size;
            }
            // Downloads can take a while, so the client is checked once more right before files
            // are overwritten.
            if (ClientRunning(config.executable)) throw new IOException("Orbit was opened during download. Close it and try again.");
            for (int i = 0; i < changes.Count; i++) {
                DownloadCancellation.Token.ThrowIfCancellationRequested();
                var file = changes[i]; string target = Target(file.path), backupFile = Path.Combine(backup, file.path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // An existing target is copied into the backup tree first, and backedUp records
                // which paths had an original to restore.
                if (File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(backupFile)); File.Copy(target, backupFile, true); backedUp.Add(file.path); }
                // The file is added to installed before the copy, so a copy that fails partway is
                // still rolled back. Install progress spans 75 to 99; for example the second of 4
                // files gives 75 + 24 × 2 / 4 = 87.
                installed.Add(file); File.Copy(Path.Combine(staged, file.path.Replace('/', Path.DirectorySeparatorChar)), target, true);
                progress("Installing Orbit " + release.version, 75 + (int)(24.0 * (i + 1) / changes.Count));
            }
            // The transaction log and current.json record the version, the changed files and where
            // the backups are kept.
            File.WriteAllText(Path.Combine(tx, "installed.json"), Json.Serialize(new { version = release.version, files = changes, existingFiles = backedUp }));
            File.WriteAllText(Path.Combine(Root, ".orbit-updater", "current.json"), Json.Serialize(new { version = release.version, updatedAt = DateTime.UtcNow.ToString("o"), backup = backup }));
            RecordVerifiedAssets(release);
            // Cache and staged copies are removed one by one, and any failure is ignored because
            // the install has already succeeded.
            foreach (var file in changes) {
                try { File.Delete(Path.Combine(Root, ".orbit-updater", "download-cache", file.sha256.ToLowerInvariant() + ".part")); } catch {}
                try { File.Delete(Path.Combine(staged, file.path.Replace('/', Path.DirectorySeparatorChar))); } catch {}
            }
            progress("Orbit " + release.version + " is ready", 100); return release.version;
        } catch (Exception original) {
            // Rollback runs newest-first: a path with a backup is restored from it, and a path
            // that had no original is deleted.
            var problems = new List<string>(); installed.Reverse();
            foreach (var file in installed) {
                try {
                    string target = Target(file.path), backupFile = Path.Combine(backup, file.path.Replace('/', Path.DirectorySeparatorChar));
                    if (backedUp.Contains(file.path)) File.Copy(backupFile, target, true); else if (File.Exists(target)) File.Delete(target);
                } catch (Exception inner) { problems.Add(file.path + ": " + inner.Message); }
            }
            // If any restore fails, the original message is kept and the backup folder and failed
            // paths are added; otherwise the original exception is rethrown unchanged.
            if (problems.Count > 0) throw new IOException(original.Message + "\nRollback needs attention. Backup: " + backup + "\n" + string.Join("\n", problems.ToArray()));
            throw;
        }
    }
    /// <summary>
    /// WinForms dialogs need a single-threaded apartment. Exit code 2 means bad arguments, 1 means
    /// a failed check-only run or a busy launcher, and 0 otherwise.
    /// </summary>
    [STAThread] public static int Main(string[] args) {
        Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        bool checkOnly = false;
        bool declineUpdate = false;
        int waitPid = 0;
        // An unparseable or non-positive --wait-pid value ends the program with 2; --root replaces
        // the default folder, which is the launcher's own directory.
        for (int i = 0; i < args.Length; i++) if (args[i] == "--wait-pid" && i + 1 < args.Length) { if (!int.TryParse(args[++i], out waitPid) || waitPid <= 0) return 2; }
            else if (args[i] == "--root" && i + 1 < args.Length) Root = Path.GetFullPath(args[++i]).TrimEnd(Path.DirectorySeparatorChar);
            else if (args[i] == "--check-only") checkOnly = true; else if (args[i] == "--decline-update") declineUpdate = true; else if (args[i] == "--allow-local-http") AllowLocalHttp = true;
        ConfigPath = Path.Combine(Root, "OrbitLauncher.json");
        // --decline-update is only valid together with --check-only, where it makes approveUpdate
        // answer no.
        if (declineUpdate && !checkOnly) return 2;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The mutex name is derived from the SHA-256 of the lower-cased root, so launchers for the
        // same folder in any letter case exclude each other within the session.
        bool ownsMutex = false; Mutex guard; using (var hash = SHA256.Create()) guard = new Mutex(false, "Local\\OrbitUpdater-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))).Replace("-", ""));
        // Check-only mode waits up to 60 seconds for the mutex, treating an abandoned one as
        // owned. It runs Update with no progress output and writes ok with the version, or the
        // error, to updater-test-result.json in Root.
        if (checkOnly) { try { try { ownsMutex = guard.WaitOne(60000); } catch (AbandonedMutexException) { ownsMutex = true; } if (!ownsMutex) throw new IOException("Another Orbit launcher is still checking for updates. Please try again shortly."); string version = Update(delegate {}, delegate { return !declineUpdate; }); File.WriteAllText(Path.Combine(Root, "updater-test-result.json"), Json.Serialize(new { ok = true, version = version })); return 0; } catch (Exception e) { File.WriteAllText(Path.Combine(Root, "updater-test-result.json"), Json.Serialize(new { ok = false, error = e.Message })); return 1; } finally { if (ownsMutex) guard.ReleaseMutex(); guard.Dispose(); } }
        Application.EnableVisualStyles();
        var form = new Form { Text = "Orbit / Client updater", Size = new Size(570, 285), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(15,24,34), ForeColor = Color.White };
        var title = new Label { Text = "ORBIT", Location = new Point(24,18), Size = new Size(480,30), Font = new Font("Segoe UI",18,FontStyle.Bold), ForeColor = Color.FromArgb(237,200,126) };
        var status = new Label { Text = "Checking for updates...", Location = new Point(24,58), Size = new Size(510,100) };
        var bar = new ProgressBar { Location = new Point(24,164), Size = new Size(510,14) };
        var cancel = new Button { Text = "Cancel", Location = new Point(444,192), Size = new Size(90,28) };
        form.Controls.AddRange(new Control[] { title, status, bar, cancel });
        // Cancelling only signals the shared token; the loops in Update see it at their next
        // check.
        cancel.Click += delegate { DownloadCancellation.Cancel(); cancel.Enabled = false; status.Text = "Cancelling safely. Verified downloads will resume next time..."; };
        bool working = true;
        // While work is running, closing the window is turned into a cancel; the handler lets the
        // close through once working is cleared.
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (working) { e.Cancel = true; DownloadCancellation.Cancel(); cancel.Enabled = false; status.Text = "Cancelling safely..."; } };
        // Runs the update on a worker thread, then decides whether to play and finally closes the
        // form. A cancel means not playing; other errors are logged to last-error.txt before
        // deciding.
        form.Shown += async delegate {
            bool play = true;
            try {
                await Task.Run(delegate {
                    // The launcher waits up to 30 seconds only for the client from this root. A process
                    // that is already gone, exits meanwhile or whose image cannot be read is ignored.
                    if (waitPid > 0) { try { using (var old = Process.GetProcessById(waitPid)) if (!old.HasExited && string.Equals(old.MainModule.FileName, Path.Combine(Root, "NorneTro.exe"), StringComparison.OrdinalIgnoreCase) && !old.WaitForExit(30000)) throw new IOException("Orbit did not finish closing. Close it and reopen the launcher."); } catch (ArgumentException) {} catch (InvalidOperationException) {} catch (Win32Exception) {} }
                    // Update runs off the UI thread, so progress and the approval dialog are
                    // marshalled through form.Invoke; the bar value is clamped to 0..100.
                    Update(delegate(string text, int percent) { form.Invoke(new Action(delegate { status.Text = text; bar.Value = Math.Max(0, Math.Min(100, percent)); })); },
                    delegate(string availableVersion) { return (bool)form.Invoke((Func<bool>)delegate {
                        return MessageBox.Show(form, "A new Orbit client (" + availableVersion + ") is available.\n\nWould you like to download it now?\n\nChoose No to play with your installed client.",
                            "Orbit client update", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                    }); }); });
            } catch (OperationCanceledException) { play = false; } catch (Exception e) {
                Directory.CreateDirectory(Path.Combine(Root, ".orbit-updater"));
                File.WriteAllText(Path.Combine(Root, ".orbit-updater", "last-error.txt"), e.ToString());
                // After a failed update, the user may still play only when the installed essential
                // files pass InstalledProblem; otherwise the repair message is shown and play is
                // cleared.
                string problem = InstalledProblem();
                if (problem != null) {
                    MessageBox.Show(form, e.Message + "\n\n" + problem + "\n\nOrbit cannot start safely. Reopen this launcher to resume the repair.", "Orbit needs a repair", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    play = false;
                }
                else play = MessageBox.Show(form, e.Message + "\n\nPlay with the verified installed client?", "Orbit update unavailable", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            }
            if (play) {
                // The installed files are checked again right before launch, even after a
                // successful update.
                try { string repairProblem = InstalledProblem(); if (repairProblem != null) throw new IOException(repairProblem + "\nReopen the launcher and accept the repair download before playing.");
                    // Cancel is disabled here because the prerequisite step receives no
                    // cancellation token.
                    cancel.Enabled = false; await Task.Run(delegate { OrbitRuntimePrerequisite.Ensure(new WindowsOrbitRuntimeActions(), delegate(string text, int percent) { form.Invoke(new Action(delegate { status.Text = text; bar.Value = Math.Max(0, Math.Min(100, percent)); })); }); });
                    PreserveOptionalLauncher();
                    var startInfo = new ProcessStartInfo(Path.Combine(Root, "NorneTro.exe")) { WorkingDirectory = Root, UseShellExecute = false };
                    // The started client gets the verified root in an environment variable;
                    // UseShellExecute must be false for environment variables to be set.
                    startInfo.EnvironmentVariables["ORBIT_UPDATER_CHECKED_ROOT"] = Root;
                    Process.Start(startInfo);
                } catch (Exception e) { try { Directory.CreateDirectory(Path.Combine(Root, ".orbit-updater")); File.WriteAllText(Path.Combine(Root, ".orbit-updater", "launch-error.txt"), e.ToString()); } catch {} MessageBox.Show(form, e.Message, "Cannot start Orbit"); }
            }
            // Clearing working first lets FormClosing allow this close instead of turning it into
            // a cancel.
            working = false; form.Close();
        };
        // The GUI path holds the same per-folder mutex for the whole life of the form and releases
        // it only if it was acquired.
        try { try { ownsMutex = guard.WaitOne(60000); } catch (AbandonedMutexException) { ownsMutex = true; } if (!ownsMutex) { MessageBox.Show("Another Orbit launcher is still checking for updates. Please try again shortly.", "Orbit launcher busy"); return 1; } Application.Run(form); } finally { if (ownsMutex) guard.ReleaseMutex(); guard.Dispose(); }
        return 0;
    }
}
