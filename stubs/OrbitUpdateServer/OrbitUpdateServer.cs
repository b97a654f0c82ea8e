// Stand-in for the Orbit update server, which is not part of this project. It serves one release
// folder on 127.0.0.1: a GET whose query holds manifest=1 answers a manifest built from the folder
// at that moment, and a GET of a file's url answers its bytes, honouring "Range: bytes=N-".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class OrbitUpdateServer {
    public static void Main(string[] args) {
        if (args.Length != 3) { Console.Error.WriteLine("Usage: OrbitUpdateServer.exe <release folder> <version> <port>"); Environment.Exit(2); }
        Serve(args[0], args[1], int.Parse(args[2]), new List<string>());
        Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " as " + args[1] + " on http://127.0.0.1:" + args[2] + "/index.php/updateclient?manifest=1");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts serving and returns the listener; each request's line (method, path, Range) is
    /// printed and added to requests.
    /// </summary>
    public static HttpListener Serve(string folder, string version, int port, List<string> requests) {
        folder = Path.GetFullPath(folder);
        string prefix = "http://127.0.0.1:" + port + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(delegate() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context, folder, version, prefix, requests); });
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext context, string folder, string version, string prefix, List<string> requests) {
        var request = context.Request; var response = context.Response;
        string range = request.Headers["Range"];
        string line = request.HttpMethod + " " + request.Url.PathAndQuery + (range != null ? " Range: " + range : "");
        lock (requests) requests.Add(line);
        Console.WriteLine(line);
        try {
            if (request.QueryString["manifest"] == "1") {
                var files = new List<object>();
                var paths = new List<string>();
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) paths.Add(file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
                paths.Sort(StringComparer.Ordinal);
                foreach (var path in paths) {
                    string full = Path.Combine(folder, path);
                    files.Add(new { path = path, url = prefix + "files/" + path, size = new FileInfo(full).Length, sha256 = Hash(full) });
                }
                Send(response, 200, Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(new { schemaVersion = 1, version = version, files = files })), 0);
                return;
            }
            string requested = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string local = requested.StartsWith("/files/") ? Path.Combine(folder, requested.Substring(7)) : null;
            if (local == null || !File.Exists(local)) { Send(response, 404, new byte[0], 0); return; }
            var bytes = File.ReadAllBytes(local);
            long from = 0;
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")) from = long.Parse(range.Substring(6, range.Length - 7));
            if (from > 0) response.AddHeader("Content-Range", "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);
            Send(response, from > 0 ? 206 : 200, bytes, (int)from);
        } catch (Exception e) {
            // A client that hangs up mid-answer is normal: a cancelled download does just that.
            Console.WriteLine(line + " ended: " + e.Message);
        } finally { try { response.Close(); } catch (Exception) {} }
    }

    private static void Send(HttpListenerResponse response, int status, byte[] bytes, int from) {
        response.StatusCode = status;
        response.ContentLength64 = bytes.Length - from;
        response.OutputStream.Write(bytes, from, bytes.Length - from);
    }

    private static string Hash(string path) {
        using (var sha256 = SHA256.Create()) using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}
