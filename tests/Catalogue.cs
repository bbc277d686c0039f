/*
 * Describes a fixed set of packages, writes them as the files a PackageServer serves from its data
 * folder, and starts such a server on a free local port. Serve picks the port before writing,
 * because Write puts the server's address into every icon URL of packages.json. Tests may call
 * Write again with a changed list to rewrite the catalogue under a running server, and zips
 * already on disk are left as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LethalModManager;
using Newtonsoft.Json;

/// <summary>A small package catalogue written into the package server's data folder.</summary>
public static class Catalogue
{
    /// <summary>
    /// One version of a package: Zip false writes no archive, so the server answers 404 for its
    /// download, and Size is the file_size in bytes.
    /// </summary>
    public record Version(string Number, string[] Dependencies, int Downloads = 10, long Size = 1000, bool Zip = true);
    /// <summary>
    /// Likes becomes rating_score, and the two day counts are subtracted from Now to give
    /// date_updated and date_created.
    /// </summary>
    public record Package(string Owner, string Name, int Likes, int UpdatedDaysAgo, int CreatedDaysAgo, string[] Tags, Version[] Versions, bool Deprecated = false, bool Nsfw = false);

    const string Pack = "BepInEx-BepInExPack-5.4.2100";
    /// <summary>
    /// Read once, so every date written in a run counts back from the same instant; UpdatedDaysAgo
    /// 34, for example, gives a date_updated 34 days before it.
    /// </summary>
    static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>
    /// Versions are listed newest first. Old is deprecated and Spicy is NSFW, and other entries
    /// each carry a value the tests look for, such as 99999 downloads on Mod03, 5,500,000 bytes on
    /// Mod07 and three versions on Mod06. Xeno-ModX 1.1.0 needs Alpha-ModA 1.0.0 and Gamma-ModC
    /// 2.0.0, Alpha-ModA 1.0.0 needs Gamma-ModC 1.0.0, and Gamma-ModC 2.0.0 needs Delta-LibD.
    /// </summary>
    public static readonly List<Package> Packages = new()
    {
        new("BepInEx", "BepInExPack", 1, 300, 900, new[] { "Libraries" }, new[] { new Version("5.4.2100", new string[0]) }),
        new("veldaro", "LethalModManager", 1, 200, 800, new[] { "Tools" }, new[] { new Version("0.1.6", new[] { Pack }) }),
        new("Delta", "LibD", 2, 19, 499, new[] { "Libraries" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Gamma", "ModC", 2, 20, 500, new[] { "Items" }, new[] { new Version("2.0.0", new[] { Pack, "Delta-LibD-1.0.0" }), new Version("1.0.0", new[] { Pack }) }),
        new("Alpha", "ModA", 2, 21, 501, new[] { "Misc" }, new[] { new Version("1.1.0", new[] { Pack }), new Version("1.0.0", new[] { Pack, "Gamma-ModC-1.0.0" }) }),
        new("Xeno", "ModX", 2, 22, 502, new[] { "Moons" }, new[] { new Version("1.1.0", new[] { Pack, "Alpha-ModA-1.0.0", "Gamma-ModC-2.0.0" }), new Version("1.0.0", new[] { Pack, "Gamma-ModC-2.0.0" }, Zip: false) }),
        new("Tester", "Old", 50, 1, 1, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }, Deprecated: true),
        new("Tester", "Spicy", 50, 1, 1, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }, Nsfw: true),
        new("Tester", "Mod01", 3, 0, 400, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod02", 3, 30, 2, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod03", 3, 31, 403, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }, Downloads: 99999) }),
        new("Tester", "Mod04", 40, 32, 404, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod05", 3, 33, 405, new[] { "Modpacks" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod06", 3, 34, 406, new[] { "Misc" }, new[] { new Version("1.2.0", new[] { Pack }), new Version("1.1.0", new[] { Pack }), new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod07", 3, 35, 407, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }, Size: 5_500_000) }),
        new("Tester", "Mod08", 3, 36, 408, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod09", 3, 37, 409, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod10", 3, 38, 410, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack, "Gamma-ModC-2.0.0" }) }),
        new("Tester", "Mod11", 3, 39, 411, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod12", 3, 40, 412, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod13", 3, 41, 413, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
        new("Tester", "Mod14", 3, 42, 414, new[] { "Misc" }, new[] { new Version("1.0.0", new[] { Pack }) }),
    };

    public static int FreePort()
    {
        // Binding port 0 lets the operating system choose an unused loopback port, and the
        // listener is stopped again so the caller can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A package server on a free port over a new data folder holding the catalogue.</summary>
    public static PackageServer Serve(string dataDir)
    {
        int port = FreePort();
        // The URL uses the port picked above, so icon links point at the server started next.
        Write(Directory.CreateDirectory(dataDir).FullName, $"http://127.0.0.1:{port}");
        return new PackageServer(dataDir, port);
    }

    /// <summary>packages.json, one zip per version (manifest, icon, plugin, config) and the icons.</summary>
    public static void Write(string dataDir, string url, List<Package> packages = null)
    {
        packages ??= Packages;
        Directory.CreateDirectory(Path.Combine(dataDir, "icons"));
        // Each version's date_created is its package's creation date, and its icon URL names a
        // file that the loop below writes under icons.
        var json = packages.Select(p => new Dictionary<string, object>
        {
            ["name"] = p.Name, ["full_name"] = $"{p.Owner}-{p.Name}", ["owner"] = p.Owner,
            ["date_created"] = Now.AddDays(-p.CreatedDaysAgo), ["date_updated"] = Now.AddDays(-p.UpdatedDaysAgo),
            ["rating_score"] = p.Likes, ["is_pinned"] = false, ["is_deprecated"] = p.Deprecated, ["has_nsfw_content"] = p.Nsfw,
            ["categories"] = p.Tags,
            ["versions"] = p.Versions.Select(v => new Dictionary<string, object>
            {
                ["name"] = p.Name, ["full_name"] = $"{p.Owner}-{p.Name}-{v.Number}", ["description"] = $"{p.Name} does things",
                ["icon"] = $"{url}/icons/{p.Owner}-{p.Name}-{v.Number}.png", ["version_number"] = v.Number, ["dependencies"] = v.Dependencies,
                ["downloads"] = v.Downloads, ["date_created"] = Now.AddDays(-p.CreatedDaysAgo), ["is_active"] = true, ["file_size"] = v.Size,
            }).ToList(),
        });
        File.WriteAllText(Path.Combine(dataDir, "packages.json"), JsonConvert.SerializeObject(json));
        foreach (var p in packages)
            foreach (var v in p.Versions)
            {
                string full = $"{p.Owner}-{p.Name}-{v.Number}";
                // Icons are rewritten on every call, one per version, even for versions without a
                // zip.
                File.WriteAllBytes(Path.Combine(dataDir, "icons", full + ".png"), new byte[] { 137, 80, 78, 71 });
                // An existing zip is kept, so rewriting the catalogue only adds archives for new
                // versions.
                if (!v.Zip || File.Exists(Path.Combine(dataDir, full + ".zip"))) continue;
                using var zip = ZipFile.Open(Path.Combine(dataDir, full + ".zip"), ZipArchiveMode.Create);
                // The loader package gets only two files under a BepInExPack folder, with no
                // manifest, icon or config.
                if (p.Name == "BepInExPack")
                {
                    Entry(zip, "BepInExPack/winhttp.dll", "loader");
                    Entry(zip, "BepInExPack/BepInEx/core/BepInEx.Preloader.dll", "preloader");
                    continue;
                }
                Entry(zip, "manifest.json", JsonConvert.SerializeObject(new { name = p.Name, version_number = v.Number, website_url = "", description = $"{p.Name} does things", dependencies = v.Dependencies }));
                Entry(zip, "icon.png", "png");
                // The manager's own package carries the real assembly holding ModManager; every
                // other plugin is a text file.
                if (p.Name == "LethalModManager") zip.CreateEntryFromFile(typeof(ModManager).Assembly.Location, "plugins/LethalModManager.dll");
                else Entry(zip, $"plugins/{p.Name}.dll", "not a .NET assembly");
                // The config holds the version number, so a test can tell which version's config
                // was extracted.
                Entry(zip, $"config/{p.Owner}.{p.Name}.cfg", $"[General]\nVersion = {v.Number}\n");
            }
    }

    /// <summary>
    /// Disposing the writer closes the entry stream, which a zip in Create mode needs before the
    /// next entry can be opened.
    /// </summary>
    static void Entry(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
