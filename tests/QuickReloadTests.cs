/*
 * Runs the game as a separate process per test, through GameSession, to check that a reload
 * started from the Local panel restarts the game with the chosen profile or mod state. Each test
 * gets its own folder and package server, disposed at the end, with settings that skip straight to
 * the online menu.
 */
using System;
using System.IO;
using Xunit;

public class QuickReloadTests
{
    const string Local = GameFixture.Canvas + "/Menu/Actions/Local";
    /// <summary>
    /// Also used by SyncTests for child games that must reach the main menu without clicks.
    /// </summary>
    public const string QuickLaunch = "[Quick Launch]\nSkipSplash = true\nSkipBootAnim = true\nSkipUpdatePopup = true\nAutoLaunchMode = Online\n";

    /// <summary>A game folder that quick-launches online, with the package server's catalogue and the sample plugin in Tester-Mod13.</summary>
    static (string Dir, PackageServer Server) Prepare()
    {
        string dir = GameFixture.TempDir("lmm-reload-");
        var server = Catalogue.Serve(dir + "-server");
        GameFixture.MakeGameFolder(dir, QuickLaunch, $"[Thunderstore Settings]\nThunderstoreURL = {server.Url}\n");
        GameFixture.Install(Path.Combine(dir, "BepInEx"), "Tester-Mod13", true, "Sample.dll");
        return (dir, server);
    }

    /// <summary>Opens Tester-Mod13's slot in the run that starts at from, checks its version's state, toggles it and reloads into the Main Directory.</summary>
    static int ToggleAndReload(GameSession game, int from, string state)
    {
        // from is an offset into the output, so WaitFor only matches text printed by the current
        // run; the restart offset returned below becomes the next call's from.
        game.WaitFor("Chainloader startup complete", from);
        game.Send("wait 60", "click Canvas/MainButtons/ModsButton", "wait 5");
        game.Send($"click {game.IdOf("ModText \"Mod13 v1.0.0\"", 1)}");
        string toggle = game.IdOf("] ModToggle");
        // The version line reads Installed while the mod is enabled and Inactive once it has been
        // disabled.
        game.WaitFor($"VersionDropdown dropdown \"{state} Version: 1.0.0\"", from);
        game.Send($"click {toggle}", $"click {Local}/LoadProfile");
        return game.WaitFor("[Steam] Starting the game again", from);
    }

    [Fact]
    public void ADisabledModIsNotLoadedAtTheNextStartAndIsAgainOnceEnabled()
    {
        var (dir, server) = Prepare();
        using (server)
        using (var game = new GameSession(dir))
        {
            int second = ToggleAndReload(game, game.WaitFor("Sample plugin awake"), "Installed");
            int third = ToggleAndReload(game, second, "Inactive");
            // Output between the second and third starts belongs to the run with Mod13 disabled.
            Assert.DoesNotContain("Sample plugin awake", game.Output[second..third]);
            game.WaitFor("Sample plugin awake", third);
        }
    }

    [Fact]
    public void LoadProfileQuickReloadsIntoThatProfile()
    {
        var (dir, server) = Prepare();
        using (server)
        using (var game = new GameSession(dir))
        {
            game.WaitFor("Chainloader startup complete");
            // P1 is expected at index 1, right after the Main Directory.
            game.Send("wait 60", "click Canvas/MainButtons/ModsButton", $"type {Local}/SaveProfile P1", $"click {Local}/SaveProfileButton",
                $"select {Local}/ProfileSelectionDropdown 1", $"click {Local}/LoadProfile");
            int restart = game.WaitFor("[Steam] Starting the game again");
            Assert.Contains("[Steam] Request: steam://rungameid/1966720", game.Output);
            game.WaitFor("Chainloader startup complete", restart);
            game.Send("wait 30", "click Canvas/MainButtons/ModsButton", $"show {Local}/ProfileSelectionDropdown");
            game.WaitFor("ProfileSelectionDropdown dropdown \"P1\"", restart);
            string after = game.Output[restart..];
            Assert.Contains(Path.Combine("Profiles", "P1", "BepInEx", "plugins"), after);
            Assert.Contains("Splash screen stopped", after);
            Assert.DoesNotContain("Boot animation playing", after);
            // Reloading into a profile must leave the main folder's loader config exactly as
            // written.
            Assert.Equal("[General]\nenabled=true\ntargetAssembly=BepInEx\\core\\BepInEx.Preloader.dll\n", File.ReadAllText(Path.Combine(dir, "doorstop_config.ini")));
        }
    }
}
