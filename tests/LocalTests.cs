/*
 * Checks the Local panel of the shared game: that it lists the main profile's mods with their
 * enabled state, that toggling renames every file of a mod and back, that deleting removes its
 * folders, and that profiles are listed, picked, created and deleted. Each test changes the shared
 * folder, e.g. Mod11 and Saved1 are removed and Fresh is added, and later tests see that.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using LethalModManager;
using UnityEngine.UI;
using Xunit;

[Collection("Game")]
public class LocalTests(GameFixture game)
{
    const string Local = GameFixture.Canvas + "/Menu/Actions/Local";
    /// <summary>
    /// Builds a path in the main BepInEx folder, e.g. Main("plugins", "Tester-Mod13") gives
    /// Dir/BepInEx/plugins/Tester-Mod13.
    /// </summary>
    string Main(params string[] path) => Path.Combine(new[] { game.Dir, "BepInEx" }.Concat(path).ToArray());

    LMM_ModSlot ShowLocal(string name)
    {
        game.OpenCatalogue();
        // Picks the first profile, the Main Directory, before showing Local so a profile chosen by
        // an earlier test does not change the list.
        game.Run($"select {Local}/ProfileSelectionDropdown 0", $"click {GameFixture.Canvas}/Menu/Local_Show", "wait 2");
        var slot = game.Slots("Local").Single(s => s.ModInfo.Name == name);
        // The slot is clicked only when its options are hidden, so a slot left open by an earlier
        // test stays open.
        if (!slot.Options.gameObject.activeSelf) game.Run($"click {slot.gameObject.GetInstanceID()}");
        return slot;
    }

    [Fact]
    public void LocalPanelListsTheRunningProfilesModsWithTheirState()
    {
        var slot = ShowLocal("Mod13");
        Assert.True(Chainloader.PluginInfos.ContainsKey("Tester.Sample"));
        Assert.Contains("Sample plugin awake", game.Log);
        Assert.True(slot.Options.gameObject.activeSelf);
        // The expected description is not the one Install writes into the manifest.
        Assert.Equal(("Mod13 v1.0.0", "Mod13 does things", "1KB"), (slot.Label.text, slot.Desc.text, slot.Size.text));
        var states = game.Slots("Local").ToDictionary(s => s.ModInfo.Name, s => s.ModManifest.UserEnabled);
        Assert.True(states["Mod13"]);
        Assert.False(states["Off"]);
        // Half counts as disabled although its manifest keeps its enabled name; only its patcher
        // file ends in .old.
        Assert.False(states["Half"]);
        Assert.False(states["Bare"]);
    }

    [Fact]
    public void ModToggleRenamesEveryFileOfTheModAndBack()
    {
        var slot = ShowLocal("Mod13");
        string toggle = slot.ModToggle.gameObject.GetInstanceID().ToString();
        game.Run($"click {toggle}");
        // Every file of the mod gets .old: plugin, manifest, patcher and core.
        foreach (string file in new[] { Main("plugins", "Tester-Mod13", "Sample.dll.old"), Main("plugins", "Tester-Mod13", "manifest.json.old"), Main("patchers", "Tester-Mod13", "Patch.dll.old"), Main("core", "Tester-Mod13", "Core.dll.old") })
            Assert.True(File.Exists(file), file);
        Assert.Equal(("Enable Mod", false), (slot.ModToggle.GetComponent<Text>().text, slot.ModManifest.UserEnabled));
        game.Run($"click {toggle}");
        Assert.True(File.Exists(Main("plugins", "Tester-Mod13", "Sample.dll")));
        Assert.True(File.Exists(Main("core", "Tester-Mod13", "Core.dll")));
        Assert.Equal(("Disable Mod", true), (slot.ModToggle.GetComponent<Text>().text, slot.ModManifest.UserEnabled));
    }

    [Fact]
    public void ModDeleteRemovesTheModsPluginPatcherAndCoreFolders()
    {
        var slot = ShowLocal("Mod11");
        game.Run($"click {slot.ModDelete.gameObject.GetInstanceID()}");
        Assert.False(Directory.Exists(Main("plugins", "Tester-Mod11")));
        Assert.False(Directory.Exists(Main("patchers", "Tester-Mod11")));
        Assert.False(Directory.Exists(Main("core", "Tester-Mod11")));
    }

    [Fact]
    public void ProfilesAreListedChosenAndCreated()
    {
        game.Run("click Canvas/MainButtons/ModsButton");
        var dropdown = game.Find($"{Local}/ProfileSelectionDropdown").GetComponent<Dropdown>();
        var input = game.Find($"{Local}/SaveProfile").GetComponent<InputField>();
        string Button() => game.Find($"{Local}/SaveProfileButton/Text").GetComponent<Text>().text;
        Assert.Equal("Main Directory", dropdown.options[0].text);
        int saved = dropdown.options.FindIndex(o => o.text == "Saved1");
        game.Run($"select {Local}/ProfileSelectionDropdown {saved}", "wait 2");
        Assert.Equal(new[] { "Mod14 v1.0.0" }, game.Labels("Local"));
        Assert.Equal(("Saved1", "Delete Profile"), (input.text, Button()));

        // The slash is dropped from the typed name, and since no profile has that name the button
        // offers to create one.
        game.Run($"type {Local}/SaveProfile Bad/Name");
        Assert.Equal(("BadName", "New Profile"), (input.text, Button()));
        int count = dropdown.options.Count;
        // Neither Main Directory nor a name of a single space adds an option or a folder.
        game.Run($"type {Local}/SaveProfile Main Directory", $"click {Local}/SaveProfileButton", $"type {Local}/SaveProfile  ", $"click {Local}/SaveProfileButton");
        Assert.Equal(count, dropdown.options.Count);
        Assert.False(Directory.Exists(Path.Combine(game.Dir, "LethalModManager", "Profiles", "Main Directory")));

        // A new profile gets the BepInEx folders, the loader files and a copy of this plugin, and
        // is appended last to the dropdown.
        game.Run($"type {Local}/SaveProfile Fresh", $"click {Local}/SaveProfileButton");
        string fresh = Path.Combine(game.Dir, "LethalModManager", "Profiles", "Fresh");
        foreach (string folder in new[] { "cache", "config", "core", "patchers", "plugins" })
            Assert.True(Directory.Exists(Path.Combine(fresh, "BepInEx", folder)), folder);
        Assert.True(File.Exists(Path.Combine(fresh, "winhttp.dll")));
        Assert.True(File.Exists(Path.Combine(fresh, "BepInEx", "core", "BepInEx.Preloader.dll")));
        Assert.True(File.Exists(Path.Combine(fresh, "BepInEx", "plugins", "veldaro-LethalModManager", "LethalModManager.dll")));
        Assert.Equal(("Fresh", "Delete Profile"), (dropdown.options.Last().text, Button()));

        // With an existing name typed, the same button deletes that profile, and the panel falls
        // back to the Main Directory.
        game.Run($"type {Local}/SaveProfile Saved1", $"click {Local}/SaveProfileButton", "wait 2");
        Assert.False(Directory.Exists(Path.Combine(game.Dir, "LethalModManager", "Profiles", "Saved1")));
        Assert.DoesNotContain(dropdown.options, o => o.text == "Saved1");
        Assert.DoesNotContain("Mod14 v1.0.0", game.Labels("Local"));
        Assert.Equal(("Main Directory", "New Profile"), (input.text, Button()));
        // Leaves the main profile selected for the tests that follow.
        game.Run($"select {Local}/ProfileSelectionDropdown 0");
    }
}
