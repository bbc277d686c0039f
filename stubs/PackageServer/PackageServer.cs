// Stand-in for the Thunderstore-style package server: an HTTP server on 127.0.0.1 over a data folder.
//   GET  /c/lethal-company/api/v1/package/                    packages.json
//   GET  /package/download/{creator}/{name}/{version}/        {creator}-{name}-{version}.zip (404 when missing)
//   POST /api/experimental/legacyprofile/create/              stores the body, answers {"key": "..."}
//   GET  /api/experimental/legacyprofile/get/{key}            the stored body (404 when unknown)
//   GET  anything else                                        that file of the data folder (icons)
// Usage: PackageServer DATA_DIR [PORT]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class PackageServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly string data;
    readonly ConcurrentDictionary<string, byte[]> profiles = new();
    int packageListRequests;

    public PackageServer(string dataDir, int port)
    {
        data = Path.GetFullPath(dataDir);
        Port = port;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";
    /// <summary>How many times the package list was asked for.</summary>
    public int PackageListRequests => packageListRequests;

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        string[] parts = path.Trim('/').Split('/');
        byte[] body = null;
        if (path == "/c/lethal-company/api/v1/package/")
        {
            Interlocked.Increment(ref packageListRequests);
            body = Read("packages.json");
        }
        else if (parts.Length == 5 && parts[0] == "package" && parts[1] == "download")
            body = Read($"{parts[2]}-{parts[3]}-{parts[4]}.zip");
        else if (path == "/api/experimental/legacyprofile/create/" && context.Request.HttpMethod == "POST")
        {
            using var copy = new MemoryStream();
            context.Request.InputStream.CopyTo(copy);
            string key = Guid.NewGuid().ToString();
            profiles[key] = copy.ToArray();
            body = Encoding.UTF8.GetBytes($"{{\"key\": \"{key}\"}}");
        }
        else if (parts.Length == 5 && path.StartsWith("/api/experimental/legacyprofile/get/"))
            profiles.TryGetValue(Uri.UnescapeDataString(parts[4]), out body);
        else
            body = Read(Uri.UnescapeDataString(path.TrimStart('/')));
        Console.WriteLine($"[PackageServer] {context.Request.HttpMethod} {path} {(body == null ? 404 : 200)}");
        try
        {
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
        {
            // The client hung up (a logo request that was dropped, a game that was ended): nothing is left to answer.
        }
    }

    byte[] Read(string file)
    {
        string full = Path.GetFullPath(Path.Combine(data, file));
        return full.StartsWith(data + Path.DirectorySeparatorChar) && File.Exists(full) ? File.ReadAllBytes(full) : null;
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        using var server = new PackageServer(args.Length > 0 ? args[0] : ".", args.Length > 1 ? int.Parse(args[1]) : 8080);
        Console.WriteLine($"[PackageServer] Serving {server.data} at {server.Url}");
        Thread.Sleep(Timeout.Infinite);
    }
}
