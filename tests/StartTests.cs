/*
 * Checks what the shared game's start left behind and how its screens behave: settings files
 * written with defaults, seeded leftovers removed, no errors, the launch flow without quick-launch
 * settings, and panel switching on the canvas. QuickLaunchTests instead run the game program in
 * new folders with given settings and search its printed output.
 */
using System.IO;
using System.Linq;
using LethalModManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("Game")]
public class StartTests(GameFixture game)
{
    [Fact]
    public void PluginStartWritesSettingsCleansUpAndBuildsTheCanvasHidden()
    {
        string pluginCfg = File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", "Veldaro.LethalModManager.cfg"));
        Assert.StartsWith("## Settings file was created by plugin LethalModManager v0.1.6\n## Plugin GUID: Veldaro.LethalModManager\n", pluginCfg);
        // The plugin's settings file gets every option with its description and default, even
        // though the fixture wrote it empty.
        Assert.Contains("[Quick Launch]\n\n## Whether or not to skip the Unity/Zeekerss splash screen.\n# Setting type: Boolean\n# Default value: false\nSkipSplash = false\n", pluginCfg);
        string lmmCfg = File.ReadAllText(Path.Combine(game.Dir, "LethalModManager", "Settings.cfg"));
        // Likewise the manager's Settings.cfg gains UpdateTime although the fixture wrote only the
        // Thunderstore URL.
        Assert.Contains("# Setting type: Single\n# Default value: 30\nUpdateTime = 30\n", lmmCfg);

        // The temp profile, .lmm-delete file and DELETE subfolder seeded by the fixture must all
        // be gone.
        Assert.Empty(Directory.GetDirectories(Path.Combine(game.Dir, "LethalModManager", "TempProfiles")));
        Assert.Empty(Directory.GetFiles(game.Dir, "*.lmm-delete", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(game.Dir, "DELETE")));
        Assert.True(File.Exists(Path.Combine(game.Dir, "BepInEx", "plugins", "veldaro-LethalModManager", "LethalModManager.dll")));
        foreach (string folder in new[] { "config", "core", "patchers", "plugins" })
            Assert.True(Directory.Exists(Path.Combine(game.Dir, "BepInEx", folder)));

        Assert.DoesNotContain("Unexpected error", game.Log);
        Assert.False(LMM_UI.BreakUI);
        Assert.NotNull(game.Find("LMM_Canvas(Clone)"));
    }

    [Fact]
    public void DefaultLaunchShowsSplashLaunchPanelBootAnimationAndUpdatePopup()
    {
        // The fixture set no quick-launch options, so the splash runs to its end, the boot
        // animation plays and the update popup stays up.
        Assert.Contains("Splash screen finished", game.Log);
        Assert.DoesNotContain("Splash screen stopped", game.Log);
        Assert.Contains("Boot animation playing", game.Log);
        Assert.True(game.Find("Canvas/UpdatePopup").activeSelf);
    }

    [Fact]
    public void ModsButtonOpensCanvasAndSwitchesPanels()
    {
        Transform host = game.Find("Canvas/MainButtons/HostButton").transform;
        GameObject mods = game.Find("Canvas/MainButtons/ModsButton");
        Assert.Equal("> LethalModManager", mods.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        // The mods button must sit above the Host button.
        Assert.True(mods.GetComponent<RectTransform>().anchoredPosition3D.y > ((RectTransform)host).anchoredPosition3D.y);

        game.Run("click Canvas/MainButtons/ModsButton");
        Assert.True(game.Find("LMM_Canvas(Clone)").activeSelf);
        // The canvas opens on the Local panel and its actions.
        Assert.True(game.Find("LMM_Canvas(Clone)/Menu/ListPanel/Local").activeSelf);
        Assert.True(game.Find("LMM_Canvas(Clone)/Menu/Actions/Local").activeSelf);

        game.Run("click LMM_Canvas(Clone)/Menu/TS_Show");
        Assert.True(game.Find("LMM_Canvas(Clone)/Menu/ListPanel/Thunderstore").activeSelf);
        Assert.False(game.Find("LMM_Canvas(Clone)/Menu/ListPanel/Local").activeSelf);
        Assert.True(game.Find("LMM_Canvas(Clone)/Menu/Actions/Thunderstore").activeSelf);
        // The shown list also becomes the scroll view's content.
        Assert.Equal(game.Find("LMM_Canvas(Clone)/Menu/ListPanel/Thunderstore").transform, game.Find("LMM_Canvas(Clone)/Menu/ListPanel").GetComponent<ScrollRect>().content);

        game.Run("click LMM_Canvas(Clone)/Menu/Downloads_Show");
        Assert.True(game.Find("LMM_Canvas(Clone)/Menu/ListPanel/Downloads").activeSelf);
        Assert.False(game.Find("LMM_Canvas(Clone)/Menu/Actions/Thunderstore").activeSelf);

        game.Run("click LMM_Canvas(Clone)/Menu/ExitAction");
        Assert.False(game.Find("LMM_Canvas(Clone)").activeSelf);
    }
}

public class QuickLaunchTests
{
    static string Launch(string settings, params string[] commands)
    {
        string dir = GameFixture.MakeGameFolder(GameFixture.TempDir("lmm-launch-"), settings);
        // Appends a wait, a show and quit, so the program ends on its own and the assertions
        // search what it printed for object names.
        return GameFixture.RunGameProgram(dir, commands.Append("wait 20").Append("show").Append("quit"));
    }

    /// <summary>
    /// Ends with the mode key's value left open; the theory appends Online or LAN and a newline.
    /// </summary>
    const string SkipAll = "[Quick Launch]\nSkipSplash = true\nSkipBootAnim = true\nSkipUpdatePopup = true\nSkipLANPopup = true\nAutoLaunchMode = ";

    [Theory]
    [InlineData("Online")]
    [InlineData("LAN")]
    public void QuickLaunchSkipsStraightIntoTheChosenMode(string mode)
    {
        string output = Launch(SkipAll + mode + "\n", "wait 40");
        Assert.Contains("Splash screen stopped", output);
        Assert.DoesNotContain("Splash screen finished", output);
        // With every skip on, neither the launch panel, the boot animation nor either popup
        // appears, yet the game starts in the chosen mode.
        Assert.DoesNotContain("LaunchSettingsPanels", output);
        Assert.DoesNotContain("Boot animation playing", output);
        Assert.Contains("ModsButton", output);
        Assert.DoesNotContain("UpdatePopup", output);
        Assert.DoesNotContain("LANWarning", output);
        Assert.Contains($"Starting the game in {mode} mode", output);
    }

    [Fact]
    public void DefaultLanLaunchShowsTheLanWarning()
    {
        // Without settings the game waits on the launch panel; clicking LAN then brings up the LAN
        // warning.
        string output = Launch("", "wait 70", "show", "click Canvas/LaunchSettingsPanels/LANButton", "wait 80");
        Assert.Contains("LaunchSettingsPanels", output);
        Assert.Contains("Boot animation playing", output);
        Assert.Contains("UpdatePopup", output);
        Assert.Contains("LANWarning", output);
    }
}
