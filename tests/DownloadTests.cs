/*
 * Downloads catalogue packages into the shared game folder and checks the stored zips, extracted
 * plugins and configs, the dependency versions chosen, the logged failure for a version without a
 * zip, temporary profiles and kept configs. DownloadModX skips its download when the ModX zip is
 * already stored, so tests that need it can run in any order.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using LethalModManager;
using Xunit;

[Collection("Game")]
public class DownloadTests(GameFixture game)
{
    string Storage(string file) => Path.Combine(game.Dir, "LethalModManager", "ModStorage", file);

    /// <summary>Downloads Xeno-ModX 1.1.0 into the Main Directory through its slot, once.</summary>
    void DownloadModX()
    {
        // The game folder is shared, so an earlier test may have downloaded it already.
        if (File.Exists(Storage("Xeno-ModX-1.1.0.zip"))) return;
        var slot = game.SearchOne("modx");
        game.Run($"click {slot.gameObject.GetInstanceID()}");
        Assert.True(slot.Options.gameObject.activeSelf);
        Assert.Equal("Main Directory", slot.ProfileDropdown.options[slot.ProfileDropdown.value].text);
        game.Run($"click {slot.ProfileDownload.gameObject.GetInstanceID()}");
        // LibD's config comes from the deepest dependency; the wait also needs every extraction to
        // have finished.
        game.Until(() => File.Exists(Path.Combine(game.Dir, "BepInEx", "config", "Delta.LibD.cfg")) && LMM_ModHandler.ExtractingMods.Count == 0, 500);
        game.Run("wait 5");
    }

    [Fact]
    public void DownloadIntoMainDirectoryStoresZipsAndExtractsTheModAndItsDependencies()
    {
        DownloadModX();
        string plugins = Path.Combine(game.Dir, "BepInEx", "plugins");
        foreach (string mod in new[] { "Xeno-ModX", "Alpha-ModA", "Gamma-ModC", "Delta-LibD" })
            Assert.True(File.Exists(Path.Combine(plugins, mod, "manifest.json")), mod);
        Assert.True(File.Exists(Path.Combine(plugins, "Xeno-ModX", "ModX.dll")));
        // ModC 2.0.0 is needed directly and 1.0.0 only through ModA, so the higher version's
        // config and zip are kept and 1.0.0 is never stored.
        Assert.Equal("[General]\nVersion = 2.0.0\n", File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", "Gamma.ModC.cfg")));
        Assert.True(File.Exists(Storage("Gamma-ModC-2.0.0.zip")));
        Assert.False(File.Exists(Storage("Gamma-ModC-1.0.0.zip")));
        // Neither the loader pack nor the manager's own package is extracted.
        Assert.False(File.Exists(Path.Combine(game.Dir, "winhttp.dll")));
        Assert.False(File.Exists(Path.Combine(plugins, "veldaro-LethalModManager", "manifest.json")));
        Assert.Empty(LMM_ModHandler.QueuedDownloads);

        Assert.Contains("ModX v1.1.0", game.Labels("Downloads"));
        Assert.Contains("ModC v2.0.0", game.Labels("Downloads"));
        Assert.Contains("ModX v1.1.0", game.Labels("Local"));
        Assert.Contains("LibD v1.0.0", game.Labels("Local"));
        Assert.Equal("Downloaded Version: 1.1.0", game.SearchOne("modx").VersionDropdown.options[0].text);
    }

    [Fact]
    public void AVersionTheServerLacksIsLoggedAndNotExtracted()
    {
        var slot = game.SearchOne("modx");
        // Index 1 is ModX 1.0.0, which has no zip on the server.
        game.Run($"click {slot.gameObject.GetInstanceID()}", $"select {slot.VersionDropdown.gameObject.GetInstanceID()} 1");
        Assert.Equal("ModX v1.0.0", slot.Label.text);
        // Messages already in the log are counted first, so an earlier failure cannot end the
        // wait.
        int errors = game.Log.Split("Couldn't download or extract a mod properly.").Length;
        game.Run($"click {slot.ProfileDownload.gameObject.GetInstanceID()}");
        game.Until(() => game.Log.Split("Couldn't download or extract a mod properly.").Length > errors);
        Assert.False(File.Exists(Storage("Xeno-ModX-1.0.0.zip")));
    }

    [Fact]
    public void TurningCataloguePagesLeavesOtherSlotsOfTheSameModAlone()
    {
        DownloadModX();
        game.SearchOne("modx");
        var local = game.Slots("Local").Single(s => s.ModInfo.Name == "ModX");
        string shown = local.ModInfo.Full_Version;
        game.Run($"type {GameFixture.Canvas}/Menu/Actions/Thunderstore/Search mod1", $"click {GameFixture.Canvas}/Menu/Actions/Thunderstore/SearchButton");
        Assert.Equal(shown, local.ModInfo.Full_Version);
        // Each cached entry is keyed by its own full version or full name.
        Assert.All(ModInfo.CachedModInfos, cached => Assert.Contains(cached.Key, new[] { cached.Value.Full_Version, cached.Value.Full_Name }));
    }

    [Fact]
    public void DownloadsPanelListsTheHighestStoredVersionOfEachMod()
    {
        var stored = game.Labels("Downloads").Where(l => l.StartsWith("Mod12")).ToList();
        Assert.Equal(new[] { "Mod12 v1.2.0" }, stored);
    }

    [Fact]
    public void TempProfileNamesSelectTheTempProfilesFolderWithoutThePrefix()
    {
        game.OpenCatalogue();
        LMM_ModHandler.DownloadMod(ModInfo.Parse("Tester-Mod09-1.0.0"), "TEMP: t1");
        // The TEMP: prefix selects TempProfiles, and the rest, t1, is the folder name.
        Assert.True(File.Exists(Path.Combine(game.Dir, "LethalModManager", "TempProfiles", "t1", "BepInEx", "plugins", "Tester-Mod09", "Mod09.dll")));
    }

    [Fact]
    public void IgnoringConfigsKeepsTheExistingConfigFile()
    {
        string profile = Path.Combine(game.Dir, "LethalModManager", "Profiles", "cfgtest");
        string cfg = Path.Combine(profile, "BepInEx", "config", "Tester.Mod11.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "mine");
        // The zip is read straight from the server's data folder.
        LMM_ModHandler.ExtractModToProfile(ModInfo.Parse("Tester-Mod11-1.0.0"), Path.Combine(game.ServerData, "Tester-Mod11-1.0.0.zip"), profile, IgnoreConfigs: true);
        Assert.Equal("mine", File.ReadAllText(cfg));
        Assert.True(File.Exists(Path.Combine(profile, "BepInEx", "plugins", "Tester-Mod11", "Mod11.dll")));
        Directory.Delete(profile, true);
    }
}
