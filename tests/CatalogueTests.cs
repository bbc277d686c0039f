/*
 * Checks, against the shared running game, that the plugin fetches and parses the package list,
 * counts dependents, flattens dependencies, stops refetching a corrupt list at its limit, and
 * sorts, pages, searches and shows the catalogue. Each test opens the catalogue through the
 * fixture and drives the UI with text commands passed to game.Run. A test that changes the
 * server's catalogue, a setting or a dropdown sets it back before it ends, because later tests see
 * the same game. The last class builds its own game folder and server to test the cached package
 * list.
 */
using System;
using System.IO;
using System.Linq;
using LethalModManager;
using UnityEngine.UI;
using Xunit;

[Collection("Game")]
public class CatalogueTests(GameFixture game)
{
    const string Actions = GameFixture.Canvas + "/Menu/Actions/Thunderstore";

    [Fact]
    public void CatalogueIsFetchedParsedAndShownWithoutDeprecatedOrNsfw()
    {
        game.OpenCatalogue();
        Assert.True(File.Exists(Path.Combine(game.Dir, "LethalModManager", "ThunderstoreAPI.json")));
        // Page size option 0 shows 12 slots, as the paging test also checks.
        Assert.Equal(12, game.Slots("Thunderstore").Count);
        // 22 packages less the deprecated Old and the NSFW Spicy leaves 20.
        Assert.Equal(Catalogue.Packages.Count - 2, LMM_ModHandler.TS_Search.Count);
        Assert.DoesNotContain(LMM_ModHandler.TS_Search, x => x.Name is "Old" or "Spicy");
        // Downloads are summed over a package's versions: three versions of 10 give 30.
        Assert.Equal(30, LMM_ModHandler.ThunderstoreData["Tester-Mod06"].Downloads);
    }

    [Fact]
    public void DependentsCountOnceLatestAndAllAndSurviveAReload()
    {
        game.OpenCatalogue();
        var c = LMM_ModHandler.ThunderstoreData["Gamma-ModC"];
        // Four versions depend on Gamma-ModC (ModA 1.0.0, both ModX versions and Mod10 1.0.0),
        // from three packages; only ModX and Mod10 depend on it in their latest version, and both
        // name 2.0.0, so its newest version also counts 2.
        Assert.Equal((3, 2, 4), (c.OnceDependents, c.CurrentDependents, c.Dependents));
        Assert.Equal(2, c.Versions[0].CurrentDependents);

        // Mod08 gains 1.1.0, placed after 1.0.0 in the list, so the check below also shows that
        // versions end up newest first whatever their order in packages.json.
        var changed = Catalogue.Packages.Select(p => p.Name != "Mod08" ? p : p with { Versions = p.Versions.Prepend(new Catalogue.Version("1.1.0", p.Versions[0].Dependencies)).Reverse().ToArray() }).ToList();
        Catalogue.Write(game.ServerData, game.Server.Url, changed);
        int fetched = game.Server.PackageListRequests;
        game.Run($"click {GameFixture.Canvas}/Menu/Reload");
        // A split length above 2 means the message has appeared at least twice.
        game.Until(() => LMM_ModHandler.ThunderstoreData["Tester-Mod08"].Versions.Count == 2 && game.Log.Split("3/3: DONE SETTING").Length > 2);
        Assert.Equal(fetched + 1, game.Server.PackageListRequests);
        Assert.Equal(new Version("1.1.0"), LMM_ModHandler.ThunderstoreData["Tester-Mod08"].Versions[0].Version);
        // The counts on the object taken before the reload are unchanged, not added to a second
        // time.
        Assert.Equal((3, 2, 4), (c.OnceDependents, c.CurrentDependents, c.Dependents));
        Catalogue.Write(game.ServerData, game.Server.Url);
    }

    [Fact]
    public void FlattenedDependenciesKeepTheHigherVersionAtTheSmallestDepthWithoutChangingSharedMods()
    {
        game.OpenCatalogue();
        var x = LMM_ModHandler.ThunderstoreData["Xeno-ModX"].Versions[0];
        var flattened = x.FilteredDependencies.ToDictionary(d => d.Key.Full_Name, d => (d.Key.Version, d.Value));
        // ModX needs ModC 2.0.0 directly and 1.0.0 through ModA, so 2.0.0 at depth 0 is kept; LibD
        // comes from ModC 2.0.0, one level down.
        Assert.Equal((new Version("2.0.0"), 0), flattened["Gamma-ModC"]);
        Assert.Equal((new Version("1.0.0"), 0), flattened["Alpha-ModA"]);
        Assert.Equal((new Version("1.0.0"), 1), flattened["Delta-LibD"]);
        // Parsing the name again still gives 1.0.0, so flattening did not raise the version on a
        // shared ModInfo.
        Assert.Equal(new Version("1.0.0"), ModInfo.Parse("Gamma-ModC-1.0.0").Version);
        var mod10 = LMM_ModHandler.ThunderstoreData["Tester-Mod10"].Versions[0].FilteredDependencies.ToDictionary(d => d.Key.Full_Name, d => d.Value);
        Assert.Equal(1, mod10["Delta-LibD"]);
    }

    [Fact]
    public void CorruptPackageListIsFetchedAgainAtMostTheAllowedTimes()
    {
        game.OpenCatalogue();
        File.WriteAllText(Path.Combine(game.ServerData, "packages.json"), "not json");
        int fetched = game.Server.PackageListRequests;
        try
        {
            game.Run($"click {GameFixture.Canvas}/Menu/Reload");
            game.Until(() => game.Log.Contains("API data corrupted 3 times, cancelling."));
            // The extra wait gives any fetch beyond the limit time to reach the server, where the
            // count below would catch it.
            game.Run("wait 30");
            Assert.Equal(fetched + LMM_ModHandler.FixCorruptionMaxAttempts, game.Server.PackageListRequests);
        }
        finally
        {
            // Runs even when the test fails, and waits until the corruption counter is back to 0
            // and no download is running.
            Catalogue.Write(game.ServerData, game.Server.Url);
            game.Run($"click {GameFixture.Canvas}/Menu/Reload");
            game.Until(() => LMM_ModHandler.CorruptedTimes == 0 && !LMM_ModHandler.DownloadingData);
        }
    }

    /// <summary>
    /// Each expected first package stands out for its option: Mod01 was updated 0 days ago, Mod03
    /// has 99999 downloads, Mod04 has 40 likes once the 50-like Old and Spicy are hidden, Mod07 is
    /// 5.5 MB.
    /// </summary>
    [Theory]
    [InlineData(0, "Mod01")]
    [InlineData(1, "Mod02")]
    [InlineData(2, "Mod03")]
    [InlineData(3, "BepInExPack")]
    [InlineData(4, "Mod04")]
    [InlineData(5, "ModX")]
    [InlineData(6, "Mod06")]
    [InlineData(7, "Mod07")]
    public void SortOrdersPutTheirTopPackageFirstAndReverseFlipsThem(int option, string first)
    {
        game.OpenCatalogue();
        // Nothing typed after the space clears the search, so all 20 packages are sorted.
        game.Run($"type {Actions}/Search ", $"click {Actions}/SearchButton", $"select {Actions}/SortDropdown {option}");
        // Reversal may have been left on, so it is undone first.
        if (LMM_ModHandler.TS_Reversed) game.Run($"click {Actions}/ReverseSort");
        Assert.StartsWith(first + " v", game.Labels("Thunderstore")[0]);
        game.Run($"click {Actions}/ReverseSort", $"click {Actions}/LastPage");
        Assert.StartsWith(first + " v", game.Labels("Thunderstore").Last());
        game.Run($"click {Actions}/ReverseSort");
    }

    [Fact]
    public void PagingMovesByPagesAndClampsToTheLastPage()
    {
        game.OpenCatalogue();
        // 20 results at 12 a page give two pages, the second holding 8.
        game.Run($"type {Actions}/Search ", $"click {Actions}/SearchButton", $"select {Actions}/CountDropdown 0");
        int total = LMM_ModHandler.TS_SearchChoice.Count;
        string Page() => game.Find($"{Actions}/InputPage").GetComponent<InputField>().text;
        game.Run($"click {Actions}/NextPage");
        Assert.Equal(("2", total - 12), (Page(), game.Slots("Thunderstore").Count));
        game.Run($"click {Actions}/DoubleNextPage");
        // Moving two pages on from the last page stays on it.
        Assert.Equal("2", Page());
        game.Run($"click {Actions}/FirstPage");
        Assert.Equal(("1", 12), (Page(), game.Slots("Thunderstore").Count));
        game.Run($"click {Actions}/LastPage");
        Assert.Equal("2", Page());
        game.Run($"click {Actions}/BackPage");
        Assert.Equal("1", Page());
        game.Run($"type {Actions}/InputPage 2");
        Assert.Equal("2", Page());
        game.Run($"click {Actions}/DoubleBackPage");
        Assert.Equal("1", Page());
        game.Run($"select {Actions}/CountDropdown 1");
        Assert.Equal(18, game.Slots("Thunderstore").Count);
        game.Run($"select {Actions}/CountDropdown 0");
    }

    /// <summary>
    /// mod0 matches Mod01 to Mod09, and every description reads "does things", so the upper-case
    /// text matches all 20.
    /// </summary>
    [Theory]
    [InlineData("mod0", 9)]
    [InlineData(";mod0", 8)]
    [InlineData("DOES THINGS", 20)]
    [InlineData("zzz", 0)]
    public void SearchMatchesNameOrDescriptionIgnoringCase(string text, int matches)
    {
        game.OpenCatalogue();
        game.Run($"type {Actions}/Search {text}", $"click {Actions}/SearchButton", $"select {Actions}/CountDropdown 2");
        Assert.Equal(matches, LMM_ModHandler.TS_SearchChoice.Count);
        // Option 2 shows 24 slots a page.
        Assert.Equal(Math.Min(matches, 24), game.Slots("Thunderstore").Count);
        game.Run($"select {Actions}/CountDropdown 0");
    }

    [Fact]
    public void SlotShowsDetailsVersionsWebsiteAndLogo()
    {
        var slot = game.SearchOne("mod06");
        // Downloads are 3 × 10, the one dependency is the loader pack, and 1000 bytes show as 1KB;
        // 34 and 406 days back give the tiny description.
        Assert.Equal(("Mod06 v1.2.0", "Tester", "30", "3", "1", "1KB"), (slot.Label.text, slot.Creator.text, slot.Downloads.text, slot.Likes.text, slot.Dependencies.text, slot.Size.text));
        Assert.Equal("Tags: Misc | Updated: a month ago | Created: a year ago", slot.TinyDesc.text);
        Assert.Equal(new[] { "Version: 1.2.0", "Version: 1.1.0", "Version: 1.0.0" }, slot.VersionDropdown.options.Select(o => o.text));
        slot.VersionDropdown.value = 1;
        Assert.Equal("Mod06 v1.1.0", slot.Label.text);
        slot.Website.onClick.Invoke();
        Assert.Contains("OpenURL https://thunderstore.io/c/lethal-company/p/Tester/Mod06/", game.Log);
        // The logo loads from the server in the background, so the test waits for it.
        game.Until(() => slot.Logo.texture != null);

        var c = game.SearchOne("gamma");
        foreach (var (check, shown) in new[] { (DependentVersionChecks.Once, "3"), (DependentVersionChecks.Latest, "2"), (DependentVersionChecks.All, "4") })
        {
            ModManager.ModpackVersionCheck.Value = check;
            c.UpdateModSlot();
            Assert.Equal(shown, c.Dependents.text);
        }
        ModManager.ModpackVersionCheck.Value = DependentVersionChecks.Once;
    }

    [Fact]
    public void DependencyCountFollowsCountFlattenedDependencies()
    {
        var slot = game.SearchOne("mod10");
        // Mod10 names the loader pack and ModC 2.0.0; flattened, ModC's LibD makes 3. The setting
        // is reset before the check because UpdateModSlot has already written the text.
        Assert.Equal("2", slot.Dependencies.text);
        ModManager.CountFlattenedDependencies.Value = true;
        slot.UpdateModSlot();
        ModManager.CountFlattenedDependencies.Value = false;
        Assert.Equal("3", slot.Dependencies.text);
    }

    [Fact]
    public void HowLongAgoSaysAUnitBelowTwo()
    {
        // 45 days is below two months and 61 is not; 500 and 731 days do the same for years.
        Assert.Equal("a month ago", LMM_Utils.HowLongAgo(DateTime.UtcNow.AddDays(-45)));
        Assert.Equal("2 months ago", LMM_Utils.HowLongAgo(DateTime.UtcNow.AddDays(-61)));
        Assert.Equal("a year ago", LMM_Utils.HowLongAgo(DateTime.UtcNow.AddDays(-500)));
        Assert.Equal("2 years ago", LMM_Utils.HowLongAgo(DateTime.UtcNow.AddDays(-731)));
    }
}

/// <summary>
/// Outside the Game collection, it builds its own game folder and server.
/// </summary>
public class CatalogueCacheTests
{
    [Theory]
    [InlineData("false", 0)]
    [InlineData("true", 1)]
    public void AFreshPackageListFileIsUsedUnlessForcedToUpdate(string force, int fetches)
    {
        string dir = GameFixture.TempDir("lmm-cache-");
        using var server = Catalogue.Serve(dir + "-server");
        GameFixture.MakeGameFolder(dir, "", $"[API Settings]\nForceUpdateUponOpening = {force}\n[Thunderstore Settings]\nThunderstoreURL = {server.Url}\n");
        // The server's own packages.json becomes the cached list, so it is fresh and is parsed
        // without a fetch unless ForceUpdateUponOpening is true.
        File.Copy(Path.Combine(dir + "-server", "packages.json"), Path.Combine(dir, "LethalModManager", "ThunderstoreAPI.json"));
        string output = GameFixture.RunGameProgram(dir, new[] { "wait 150", "quit" });
        Assert.Contains("Finished JSON parsing.", output);
        Assert.Equal(fetches, server.PackageListRequests);
    }
}
