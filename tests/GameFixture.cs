/*
 * Boots one in-process game in a fresh temp folder seeded with a local package server, test mods
 * in several states and leftover files, and gives tests ways to drive it. The constructor starts
 * the server first because its URL goes into the settings, tees the console into a log, boots,
 * clicks Online and waits for the mods button and the package list. Run sends typed commands,
 * Until advances engine frames, and Find, Slots and Labels read the results. The static helpers
 * build other game folders and run the game as a separate process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LethalModManager;
using UnityEngine;
using Xunit;

/// <summary>
/// One game per test process: a temp game folder with the plugin installed, booted through the game program's
/// boot routine, and driven through the canvas with the typed commands.
/// </summary>
public sealed class GameFixture
{
    /// <summary>
    /// Walks up from the test binaries until a folder holds LethalModManager.sln; if none does, dir
    /// turns null past the root and the loop check throws.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public readonly string Dir = TempDir("lmm-test-");
    readonly StringBuilder log = new();
    public readonly PackageServer Server;
    public string ServerData => Path.Combine(Dir + "-server");

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "LethalModManager.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>
    /// The folder above the test binaries' own, such as Debug, names the build configuration the
    /// sample plugin is taken from.
    /// </summary>
    public static string SamplePlugin => Path.Combine(Repo, "tests", "SamplePlugin", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "netstandard2.1", "SamplePlugin.dll");

    /// <summary>Installs a mod folder into a profile's BepInEx: plugins/NAME with its manifest (".old" when disabled) and files, and patchers/core files.</summary>
    public static void Install(string bepinex, string name, bool enabled = true, params string[] files)
    {
        string plugin = Directory.CreateDirectory(Path.Combine(bepinex, "plugins", name)).FullName;
        // The manifest name is the text after the first dash, so Tester-Mod13 gives Mod13, which
        // is what slots later show as ModInfo.Name.
        File.WriteAllText(Path.Combine(plugin, enabled ? "manifest.json" : "manifest.json.old"), $"{{\"name\":\"{name.Split('-')[1]}\",\"version_number\":\"1.0.0\",\"description\":\"local\",\"dependencies\":[]}}");
        foreach (string file in files)
        {
            // Paths starting with plugins/, patchers/ or core/ are placed from the BepInEx root,
            // e.g. patchers/Tester-Mod13/Patch.dll; any other file goes inside plugins/NAME, so
            // Mod11.dll becomes plugins/Tester-Mod11/Mod11.dll.
            string path = Path.Combine(bepinex, file.StartsWith("plugins/") || file.StartsWith("patchers/") || file.StartsWith("core/") ? file : Path.Combine("plugins", name, file));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (file.EndsWith("/")) continue;
            // Only Sample.dll gets the real compiled plugin, so the chainloader has something to
            // load; other files contain x.
            if (file.EndsWith("Sample.dll")) File.Copy(SamplePlugin, path, true); else File.WriteAllText(path, "x");
        }
    }

    public static string TempDir(string prefix) => Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>A game folder with doorstop_config.ini, the plugin under BepInEx/plugins, and the plugin's and LethalModManager's settings.</summary>
    public static string MakeGameFolder(string dir, string pluginSettings = "", string lmmSettings = "")
    {
        Directory.CreateDirectory(Path.Combine(dir, "LethalModManager"));
        File.WriteAllText(Path.Combine(dir, "LethalModManager", "Settings.cfg"), lmmSettings);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // Tests that restart the game compare this exact text afterwards to show the loader config
        // was left as written.
        File.WriteAllText(Path.Combine(dir, "doorstop_config.ini"), "[General]\nenabled=true\ntargetAssembly=BepInEx\\core\\BepInEx.Preloader.dll\n");
        string plugins = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins", "veldaro-LethalModManager")).FullName;
        File.Copy(typeof(ModManager).Assembly.Location, Path.Combine(plugins, "LethalModManager.dll"), true);
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "Veldaro.LethalModManager.cfg"), pluginSettings);
        return dir;
    }

    public GameFixture()
    {
        Server = Catalogue.Serve(ServerData);
        MakeGameFolder(Dir, "", $"[Thunderstore Settings]\nThunderstoreURL = {Server.Url}\n");
        Environment.SetEnvironmentVariable("STEAM_LOBBY_DIR", Dir + "-lobbies");
        // Leftovers seeded on purpose: a temp profile, a .lmm-delete file and a folder under
        // DELETE, which StartTests expects the start to have removed.
        Directory.CreateDirectory(Path.Combine(Dir, "LethalModManager", "TempProfiles", "old", "BepInEx"));
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "plugins", "stale.dll.lmm-delete"), "x");
        Directory.CreateDirectory(Path.Combine(Dir, "DELETE", "12AB"));
        string bepinex = Path.Combine(Dir, "BepInEx");
        // Mod13 is enabled with the real plugin, Off is disabled, Half is enabled with its patcher
        // already .old, Bare is disabled with an empty core folder, and Mod11 is enabled with
        // files in all three places.
        Install(bepinex, "Tester-Mod13", true, "Sample.dll", "patchers/Tester-Mod13/Patch.dll", "core/Tester-Mod13/Core.dll");
        Install(bepinex, "Tester-Off", false);
        Install(bepinex, "Tester-Half", true, "patchers/Tester-Half/Half.dll.old", "core/Tester-Half/");
        Install(bepinex, "Tester-Bare", false, "core/Tester-Bare/");
        Install(bepinex, "Tester-Mod11", true, "Mod11.dll", "patchers/Tester-Mod11/Patch.dll", "core/Tester-Mod11/Core.dll");
        // Mod14 lives only in the Saved1 profile, so it appears in Local only when that profile is
        // picked.
        Install(Path.Combine(Dir, "LethalModManager", "Profiles", "Saved1", "BepInEx"), "Tester-Mod14", true, "patchers/", "core/");
        Directory.CreateDirectory(Path.Combine(Dir, "LethalModManager", "ModStorage"));
        // Empty zips: three versions of one package in unsorted order and one name with no
        // version.
        foreach (string stored in new[] { "Tester-Mod12-1.0.0", "Tester-Mod12-1.2.0", "Tester-Mod12-1.1.0", "junk" })
            File.WriteAllText(Path.Combine(Dir, "LethalModManager", "ModStorage", stored + ".zip"), "");
        // Installed before Boot so boot messages land in the log that tests search; Synchronized
        // serializes writes coming from several threads.
        Console.SetOut(TextWriter.Synchronized(new TeeWriter(Console.Out, log)));
        GameBoot.Boot(Dir);
        Until(() => GameScreen.Resolve("Canvas/LaunchSettingsPanels/OnlineButton")?.activeInHierarchy == true);
        Run("click Canvas/LaunchSettingsPanels/OnlineButton");
        Until(() => GameScreen.Resolve("Canvas/MainButtons/ModsButton") != null);
        // The start's package list is fetched before any test points ThunderstoreURL elsewhere.
        Until(() => LMM_ModHandler.TS_Search.Count > 0);
    }

    public string Log { get { lock (log) return log.ToString(); } }

    public void Run(params string[] commands)
    {
        foreach (string command in commands) GameScreen.Execute(command);
    }

    /// <summary>
    /// Runs at most frames engine frames, stopping once condition holds, then checks it again, so a
    /// condition met on the last frame passes; unmet after 1500 frames by default, the test fails.
    /// </summary>
    public void Until(Func<bool> condition, int frames = 1500)
    {
        for (int i = 0; i < frames && !condition(); i++) Engine.RunFrame();
        Assert.True(condition(), "condition not met in time");
    }

    public GameObject Find(string path) => GameScreen.Resolve(path);

    public const string Canvas = "LMM_Canvas(Clone)";

    /// <summary>The live mod slots of a list panel (Local, Thunderstore, Downloads, Host, LobbyMods).</summary>
    internal List<LMM_ModSlot> Slots(string panel) =>
        Find($"{Canvas}/Menu/ListPanel/{panel}").GetComponentsInChildren<LMM_ModSlot>(true).Where(s => s).ToList();

    public List<string> Labels(string panel) => Slots(panel).Select(s => s.Label.text).ToList();

    /// <summary>Opens the canvas on the Thunderstore panel (the catalogue was parsed at boot) once its first page is drawn.</summary>
    public void OpenCatalogue()
    {
        Run("click Canvas/MainButtons/ModsButton", $"click {Canvas}/Menu/TS_Show");
        // Typing an empty search and clicking Search lists the whole catalogue before the count
        // dropdown is set to its first option.
        Run($"type {Canvas}/Menu/Actions/Thunderstore/Search ", $"click {Canvas}/Menu/Actions/Thunderstore/SearchButton", $"select {Canvas}/Menu/Actions/Thunderstore/CountDropdown 0");
        Until(() => Slots("Thunderstore").Count > 0);
    }

    /// <summary>Searches the catalogue and returns the slot of the one match.</summary>
    internal LMM_ModSlot SearchOne(string text)
    {
        OpenCatalogue();
        Run($"type {Canvas}/Menu/Actions/Thunderstore/Search {text}", $"click {Canvas}/Menu/Actions/Thunderstore/SearchButton");
        return Assert.Single(Slots("Thunderstore"));
    }

    /// <summary>
    /// Copies each write into the builder under the lock Log also takes.
    /// </summary>
    sealed class TeeWriter(TextWriter inner, StringBuilder copy) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value) { inner.Write(value); lock (copy) copy.Append(value); }
        public override void Write(string value) { inner.Write(value); lock (copy) copy.Append(value); }
        public override void WriteLine(string value) => Write(value + "\n");
    }

    /// <summary>Runs the game program in a game folder with the given typed commands and returns what it printed.</summary>
    public static string RunGameProgram(string dir, IEnumerable<string> commands, int seconds = 60)
    {
        string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var start = new ProcessStartInfo("dotnet", Path.Combine(Repo, "stubs", "Game", "bin", config, "net10.0", "Game.dll"))
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["GAME_DIR"] = dir;
        start.Environment["STEAM_LOBBY_DIR"] = dir + "-lobbies";
        using var game = Process.Start(start);
        var output = new StringBuilder();
        game.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        game.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        game.BeginOutputReadLine();
        game.BeginErrorReadLine();
        // Commands are all queued up front and input is closed, so the program reads them at its
        // own pace and then hits end of input.
        foreach (string command in commands) game.StandardInput.WriteLine(command);
        game.StandardInput.Close();
        // Kills the process tree if it outlives the limit, 60 seconds by default; the second wait
        // lets the asynchronous readers finish.
        if (!game.WaitForExit(seconds * 1000)) game.Kill(true);
        game.WaitForExit();
        lock (output) return output.ToString();
    }
}

/// <summary>
/// Classes marked [Collection("Game")] share one GameFixture and xUnit runs their tests one at a
/// time, so each sees the others' changes.
/// </summary>
[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
