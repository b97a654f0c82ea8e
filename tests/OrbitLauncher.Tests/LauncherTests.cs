using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Runs the launcher as a script would, each run in a fresh application domain so that Main's
/// static settings start anew, against the update-server stand-in serving a release folder.
/// </summary>
public class LauncherTests : IDisposable {
    /// <summary>
    /// Each of these is written into the release as "&lt;path&gt; 2.0", so every file differs from
    /// the others and from the client's older NorneTro.exe, and a byte comparison after a check
    /// shows which files were really installed.
    /// </summary>
    private static readonly string[] Essential = new[] {
        "NorneTro.exe", "NorneTro.dll", "init.lua", "libEGL.dll", "libGLESv2.dll", "d3dcompiler_47.dll",
        "data/things/860/Tibia.dat", "data/things/860/Tibia.spr", "data/things/860/Tibia.otfi", "data/things/860/items.otb"
    };
    /// <summary>
    /// A fresh GUID per instance, and xUnit makes one instance per test, so tests never share
    /// folders or ports; Dispose deletes the whole tree.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "orbit-test-" + Guid.NewGuid().ToString("N"));
    private readonly string release, client, manifestUrl;
    /// <summary>
    /// Filled by the server's pool threads under a lock on the list itself, so the tests also lock
    /// it when they read or clear it.
    /// </summary>
    private readonly List<string> requests = new List<string>();
    private readonly HttpListener server;

    public LauncherTests() {
        release = Path.Combine(dir, "release"); client = Path.Combine(dir, "client");
        foreach (var relative in Essential) Write(release, relative, relative + " 2.0");
        File.Copy(typeof(NorneTro).Assembly.Location, Path.Combine(release, "NorneTro.exe"), true);
        Write(client, "NorneTro.exe", "an older client");
        int port = FreePort();
        server = OrbitUpdateServer.Serve(release, "2.0", port, requests);
        manifestUrl = "http://127.0.0.1:" + port + "/index.php/updateclient?manifest=1";
        Config(manifestUrl, "NorneTro.exe");
    }

    public void Dispose() { server.Close(); Directory.Delete(dir, true); }

    private static void Write(string folder, string relative, string text) {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
    /// <summary>
    /// Binding port 0 lets the system pick an unused port; the probe is stopped at once so the
    /// HttpListener can take that port.
    /// </summary>
    private static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    private void Config(string url, string executable) { Write(client, "OrbitLauncher.json", new JavaScriptSerializer().Serialize(new LauncherConfig { manifestUrl = url, executable = executable })); }
    /// <summary>
    /// Lower-case hex without dashes, the same form as the server's manifest hashes, so a part
    /// named with it is the one the launcher resumes, as the Range request asserted in
    /// CachedPartsAreResumedOrUsedAsTheyAre shows.
    /// </summary>
    private static string Hash(byte[] bytes) { using (var sha256 = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    private static int Run(params string[] args) {
        var domain = AppDomain.CreateDomain("launcher");
        // The domain is unloaded in finally even when the launcher throws, and the value returned
        // is Main's exit code.
        try { return domain.ExecuteAssembly(typeof(OrbitLauncher).Assembly.Location, args); } finally { AppDomain.Unload(domain); }
    }
    private int Check(params string[] extra) { var args = new List<string> { "--check-only", "--root", client, "--allow-local-http" }; args.AddRange(extra); return Run(args.ToArray()); }
    private Dictionary<string, object> Result() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(client, "updater-test-result.json"))); }
    /// <summary>
    /// Manifest requests are left out, so an empty result means no file was downloaded at all.
    /// </summary>
    private string[] FileRequests() { lock (requests) return requests.FindAll(delegate(string r) { return r.Contains("/files/"); }).ToArray(); }

    [Fact]
    public void CheckOnlyBringsTheClientToTheServedReleaseOnce() {
        Assert.Equal(0, Check());
        Assert.Equal(true, Result()["ok"]);
        Assert.Equal("2.0", Result()["version"]);
        foreach (var relative in Essential) Assert.Equal(File.ReadAllBytes(Path.Combine(release, relative)), File.ReadAllBytes(Path.Combine(client, relative)));
        Assert.True(File.Exists(Path.Combine(client, ".orbit-updater", "asset-set.json")));
        // Clearing the log leaves only the second run's requests; an empty file-request list then
        // shows that the saved record let the second check skip every download.
        lock (requests) requests.Clear();
        Assert.Equal(0, Check());
        Assert.Equal("2.0", Result()["version"]);
        Assert.Empty(FileRequests());
    }

    [Fact]
    public void DeclinePlaysOnlyAnIntactInstalledClient() {
        Assert.Equal(0, Check());
        // The release now offers 2.1 of one file, so declining has something to decline, and the
        // result reports "installed" instead of a version.
        Write(release, "NorneTro.dll", "NorneTro.dll 2.1");
        Assert.Equal(0, Check("--decline-update"));
        Assert.Equal("installed", Result()["version"]);
        // After the install is verified, editing one file makes the declined run fail with exit
        // code 1 and name that file.
        Write(client, "init.lua", "changed after the verified install");
        Assert.Equal(1, Check("--decline-update"));
        Assert.Contains("failed its saved integrity check: init.lua", (string)Result()["error"]);
        // A missing file gives a different error, one that points to the repair download.
        File.Delete(Path.Combine(client, "libEGL.dll"));
        Assert.Equal(1, Check("--decline-update"));
        Assert.Contains("Choose Yes to download and repair", (string)Result()["error"]);
    }

    [Fact]
    public void ConfigurationAndCommandLineAreChecked() {
        string empty = Path.Combine(dir, "empty"); Directory.CreateDirectory(empty);
        // A root without a configuration fails with 1, and the launcher does not create a
        // configuration there.
        Assert.Equal(1, Run("--check-only", "--root", empty));
        Assert.Contains("beside NorneTro.exe", File.ReadAllText(Path.Combine(empty, "updater-test-result.json")));
        Assert.False(File.Exists(Path.Combine(empty, "OrbitLauncher.json")));
        // Without --allow-local-http the http manifest URL is refused.
        Assert.Equal(1, Run("--check-only", "--root", client));
        Assert.Equal("Update files must use HTTPS.", Result()["error"]);
        Config(manifestUrl, "Other.exe");
        Assert.Equal(1, Check());
        Assert.Contains("Invalid launcher configuration", (string)Result()["error"]);
        // Both command lines are refused with exit code 2, distinct from the 1 of a failed check.
        Assert.Equal(2, Run("--decline-update", "--root", client));
        Assert.Equal(2, Run("--check-only", "--root", client, "--wait-pid", "soon"));
    }

    [Fact]
    public void UnsafeManifestsAreRefusedBeforeAnythingIsWritten() {
        string manifest = null, hash = new string('a', 64);
        int port = FreePort();
        // This listener answers every request, /f included, with whatever manifest holds at that
        // moment, so each case swaps the text before its check.
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(delegate() {
            try { while (true) { var context = listener.GetContext(); var bytes = Encoding.UTF8.GetBytes(manifest); context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } } catch (Exception) {}
        }) { IsBackground = true }.Start();
        Config("http://127.0.0.1:" + port + "/index.php/updateclient?manifest=1", "NorneTro.exe");
        // Each key lists file entries without url and size, and each value is the expected part of
        // the error: a path with .., a dll that is not an essential file, the same path twice, and
        // a hash that is not 64 hex digits.
        var cases = new Dictionary<string, string> {
            { "{\"path\":\"data/../init.lua\",\"sha256\":\"" + hash + "\"}", "Invalid update path." },
            { "{\"path\":\"evil.dll\",\"sha256\":\"" + hash + "\"}", "protected path" },
            { "{\"path\":\"init.lua\",\"sha256\":\"" + hash + "\"},{\"path\":\"init.lua\",\"sha256\":\"" + hash + "\"}", "Invalid file entry" },
            { "{\"path\":\"init.lua\",\"sha256\":\"not-a-hash\"}", "Invalid file entry" }
        };
        try {
            foreach (var entry in cases) {
                manifest = "{\"schemaVersion\":1,\"version\":\"9\",\"files\":[" + entry.Key.Replace("}", ",\"url\":\"http://127.0.0.1:" + port + "/f\",\"size\":1}") + "]}";
                Assert.Equal(1, Check());
                Assert.Contains(entry.Value, (string)Result()["error"]);
                // Three entries are NorneTro.exe, OrbitLauncher.json and updater-test-result.json,
                // so a refused manifest leaves no .orbit-updater folder and no downloaded file
                // behind.
                Assert.Equal(3, Directory.GetFileSystemEntries(client).Length);
            }
        } finally { listener.Close(); }
    }

    [Fact]
    public void AFailedInstallRollsBackTheFilesItReplaced() {
        Assert.Equal(0, Check());
        // The update changes NorneTro.dll, and the data/things tree is removed and replaced by a
        // plain file, so the things files must be downloaded again and cannot be installed there.
        Write(release, "NorneTro.dll", "NorneTro.dll 2.1");
        // A file standing where a later file's folder goes makes that install fail.
        Directory.Delete(Path.Combine(client, "data", "things"), true); Write(client, "data/things", "not a folder");
        Assert.Equal(1, Check());
        Assert.False(string.IsNullOrEmpty((string)Result()["error"]));
        // The update would have replaced NorneTro.dll with 2.1, so finding 2.0 shows that the
        // failed install put it back.
        Assert.Equal("NorneTro.dll 2.0", File.ReadAllText(Path.Combine(client, "NorneTro.dll")));
    }

    [Fact]
    public void CachedPartsAreResumedOrUsedAsTheyAre() {
        var cache = Path.Combine(client, ".orbit-updater", "download-cache");
        Directory.CreateDirectory(cache);
        var spr = File.ReadAllBytes(Path.Combine(release, "data/things/860/Tibia.spr"));
        var dat = File.ReadAllBytes(Path.Combine(release, "data/things/860/Tibia.dat"));
        // This part holds the first 5 bytes of Tibia.spr, so its download resumes with "Range:
        // bytes=5-"; the Tibia.dat part is complete and is used without a request.
        using (var part = File.Create(Path.Combine(cache, Hash(spr) + ".part"))) part.Write(spr, 0, 5);
        File.WriteAllBytes(Path.Combine(cache, Hash(dat) + ".part"), dat);
        Assert.Equal(0, Check());
        var fetched = FileRequests();
        Assert.Contains("GET /files/data/things/860/Tibia.spr Range: bytes=5-", fetched);
        Assert.DoesNotContain("GET /files/data/things/860/Tibia.dat", fetched);
        Assert.Equal(spr, File.ReadAllBytes(Path.Combine(client, "data/things/860/Tibia.spr")));
        Assert.Equal(dat, File.ReadAllBytes(Path.Combine(client, "data/things/860/Tibia.dat")));
    }

    [Fact]
    public void FetchDeletesAPartThatFailsVerification() {
        var part = Path.Combine(dir, "cache", "wrong.part");
        // Size 12 is the length of the served text "init.lua 2.0", so the body arrives in full and
        // the part is then refused by verification, as the InvalidDataException shows.
        Assert.Throws<InvalidDataException>(delegate { OrbitAssetDownload.Fetch(new Uri(manifestUrl.Replace("index.php/updateclient?manifest=1", "files/init.lua")), part, 12, new string('0', 64), delegate {}, CancellationToken.None, new OrbitDownloadPolicy()); });
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void ACancelledFetchKeepsItsPartForTheNextOne() {
        // 400000 seeded random bytes need several reads of the 81920-byte buffer, and the progress
        // callback cancels after the first one, so the part keeps that read's bytes and no more.
        var bytes = new byte[400000]; new Random(7).NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(release, "data", "big.bin"), bytes);
        var url = new Uri(manifestUrl.Replace("index.php/updateclient?manifest=1", "files/data/big.bin"));
        var part = Path.Combine(dir, "cache", Hash(bytes) + ".part");
        var cancellation = new CancellationTokenSource();
        Assert.Throws<OperationCanceledException>(delegate { OrbitAssetDownload.Fetch(url, part, bytes.Length, Hash(bytes), delegate { cancellation.Cancel(); }, cancellation.Token, new OrbitDownloadPolicy()); });
        Assert.InRange(new FileInfo(part).Length, 1, bytes.Length - 1);
        // The second Fetch resumes from that part with a Range request, and the result must equal
        // the whole file.
        OrbitAssetDownload.Fetch(url, part, bytes.Length, Hash(bytes), delegate {}, CancellationToken.None, new OrbitDownloadPolicy());
        Assert.Equal(bytes, File.ReadAllBytes(part));
    }

    [Fact]
    public void PlayStartsTheCurrentClientAfterTheRuntimeAndLauncherCopy() {
        // Play runs the runtime check first; with the runtime marked installed, Ensure returns
        // without downloading or running an installer.
        Assert.True(new WindowsOrbitRuntimeActions().IsRuntimeInstalled(), "Mark the Visual C++ runtime installed, as the README shows.");
        Assert.Equal(0, Check());
        // A launcher copy whose version cannot be read must be replaced by the running launcher's
        // own file, as the last assertion checks.
        Write(client, "data/updater/OrbitLauncher.exe", "a launcher whose version cannot be read");
        Assert.Equal(0, Run("--root", client, "--allow-local-http"));
        var started = Path.Combine(client, "client-started.txt");
        // The client writes the file from its own process, so the test polls up to 100 times every
        // 100 ms, about ten seconds.
        for (int i = 0; i < 100 && (!File.Exists(started) || new FileInfo(started).Length == 0); i++) Thread.Sleep(100);
        // The client must get the checked client folder in ORBIT_UPDATER_CHECKED_ROOT.
        Assert.Equal(client, File.ReadAllText(started));
        Assert.Equal(File.ReadAllBytes(typeof(OrbitLauncher).Assembly.Location), File.ReadAllBytes(Path.Combine(client, "data/updater/OrbitLauncher.exe")));
    }
}

public class RuntimePrerequisiteTests {
    private class FakeRuntime : IOrbitRuntimeActions {
        /// <summary>
        /// RunInstaller sets Installed to InstallerWorks, so after a successful run the check that
        /// follows the install finds the runtime; Code defaults to 0.
        /// </summary>
        public bool Installed, InstallerWorks = true;
        public int Code;
        public readonly List<string> Calls = new List<string>();
        public bool IsRuntimeInstalled() { return Installed; }
        public string DownloadInstaller() { Calls.Add("download"); return "vc_redist.x64.exe"; }
        public int RunInstaller(string installer) { Calls.Add("run " + installer); Installed = InstallerWorks; return Code; }
    }

    [Fact]
    public void AMissingRuntimeIsDownloadedAndInstalledOnce() {
        var present = new FakeRuntime { Installed = true };
        OrbitRuntimePrerequisite.Ensure(present, delegate {});
        Assert.Empty(present.Calls);
        // 3010 is an accepted code, so Ensure downloads and runs the installer once and returns.
        var missing = new FakeRuntime { Code = 3010 };
        OrbitRuntimePrerequisite.Ensure(missing, delegate {});
        Assert.Equal(new[] { "download", "run vc_redist.x64.exe" }, missing.Calls);
    }

    [Fact]
    public void ARefusedOrIneffectiveInstallStopsPlay() {
        // The first fake installs the runtime but returns 1603, which is not accepted; the second
        // returns 0 but leaves the runtime missing, and both cases throw.
        Assert.Throws<IOException>(delegate { OrbitRuntimePrerequisite.Ensure(new FakeRuntime { Code = 1603 }, delegate {}); });
        Assert.Throws<IOException>(delegate { OrbitRuntimePrerequisite.Ensure(new FakeRuntime { InstallerWorks = false }, delegate {}); });
    }
}
