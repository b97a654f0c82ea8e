using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

public static class OrbitAssetDownload {
    /// <summary>
    /// Returns only when partPath holds exactly size bytes whose SHA-256 is sha256. A part that
    /// already holds them is used without a request; a shorter part is resumed with a Range
    /// request. Network errors and short answers are tried again from what the part holds, up to
    /// the policy's number of tries. A cancelled download keeps its part, so the next run resumes
    /// it. A complete part with the wrong hash is deleted.
    /// </summary>
    public static void Fetch(Uri url, string partPath, long size, string sha256, Action<long, string> progress, CancellationToken cancellation, OrbitDownloadPolicy policy) {
        Directory.CreateDirectory(Path.GetDirectoryName(partPath));
        if (File.Exists(partPath) && new FileInfo(partPath).Length > size) File.Delete(partPath);
        if (File.Exists(partPath) && new FileInfo(partPath).Length == size) {
            if (Matches(partPath, sha256)) { progress(size, "Already downloaded."); return; }
            File.Delete(partPath);
        }
        Exception last = null;
        for (int attempt = 1; attempt <= policy.Attempts; attempt++) {
            cancellation.ThrowIfCancellationRequested();
            long have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            string detail = attempt > 1 ? "Retry " + (attempt - 1) + " of " + (policy.Attempts - 1) + "." : have > 0 ? "Resumed the earlier download." : "";
            try {
                Receive(url, partPath, have, size, delegate(long received) { progress(received, detail); }, cancellation, policy);
                last = null; break;
            } catch (WebException e) { last = e; } catch (IOException e) { last = e; }
            // An aborted request shows up as a network error; cancellation wins over a retry.
            cancellation.ThrowIfCancellationRequested();
            if (attempt < policy.Attempts) cancellation.WaitHandle.WaitOne(policy.RetryDelay);
        }
        if (last != null) throw new IOException("Orbit could not download " + url + ": " + last.Message, last);
        if (!Matches(partPath, sha256)) {
            File.Delete(partPath);
            throw new InvalidDataException("The download of " + url + " failed verification.");
        }
    }

    private static void Receive(Uri url, string partPath, long have, long size, Action<long> progress, CancellationToken cancellation, OrbitDownloadPolicy policy) {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "OrbitLauncher/1.0";
        request.Timeout = request.ReadWriteTimeout = (int)policy.Timeout.TotalMilliseconds;
        if (have > 0) request.AddRange(have);
        using (cancellation.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var body = response.GetResponseStream()) {
            // A 200 answer carries the whole file, so the part starts again from nothing.
            if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
            using (var part = new FileStream(partPath, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write)) {
                var buffer = new byte[81920];
                int read;
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0) {
                    if (have + read > size) throw new InvalidDataException("The server sent more than the expected " + size + " bytes for " + url + ".");
                    part.Write(buffer, 0, read); have += read;
                    progress(have);
                    cancellation.ThrowIfCancellationRequested();
                }
            }
        }
        if (have < size) throw new IOException("The connection closed after " + have + " of " + size + " bytes.");
    }

    private static bool Matches(string path, string sha256) {
        using (var hash = SHA256.Create()) using (var stream = File.OpenRead(path))
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
