/*
 * Checks mod sync through lobbies: the config blob CompressConfigs builds, hosting with Open
 * Lobby, the lobby list, forced lobby search, joining sync lobbies in the shared game, and a child
 * game that installs a lobby's mods and rejoins after restarting. Lobbies come from
 * SteamMatchmaking and are counted as files in its LobbyFolder, while sync profiles live on the
 * fixture's package server. Mod priorities travel as numbers, which the assertions pair as -1
 * Forced, 0 Optional and 1 Preferred.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using LethalModManager;
using Newtonsoft.Json;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("Game")]
public class SyncTests(GameFixture game)
{
    const string Actions = GameFixture.Canvas + "/Menu/Actions";
    static readonly HttpClient Http = new();

    /// <summary>Stores a mod sync profile on the package server as Open Lobby does, and returns its key.</summary>
    string Upload(Dictionary<string, int> mods, string configs = "")
    {
        // The body is a #lethalmodmanager line then the Base64 of ASCII JSON holding Mods and
        // Configs, the same form the hosting test decodes from what Open Lobby stored.
        string body = "#lethalmodmanager\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new Dictionary<string, object> { ["Mods"] = mods, ["Configs"] = configs })));
        string answer = Http.PostAsync(game.Server.Url + "/api/experimental/legacyprofile/create/", new StringContent(body)).Result.Content.ReadAsStringAsync().Result;
        // The server answers with JSON whose key field names the stored profile.
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(answer)["key"];
    }

    public static Lobby MakeLobby(string name, params (string Key, string Value)[] data)
    {
        Lobby lobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
        // Sets the name, the game's version and chal first, then the caller's pairs.
        foreach (var (key, value) in new[] { ("name", name), ("vers", GameNetworkManager.GameVersion), ("chal", "f") }.Concat(data)) lobby.SetData(key, value);
        return lobby;
    }

    Lobby SyncLobby(string name, Dictionary<string, int> mods, string configs = "") =>
        MakeLobby(name, ("LethalModManager", "0.1.6"), ("LMM_Sync", Upload(mods, configs)), ("LMM_Mods", mods.Count.ToString()));

    List<LobbySlot> ShowLobbies()
    {
        game.Run("click Canvas/MainButtons/ListLobbiesButton", "click Canvas/LobbyList/RefreshButton", "wait 40");
        // Only active LobbySlots are returned, read after the refresh and wait.
        return game.Find("Canvas/LobbyList/ListContainer").GetComponentsInChildren<LobbySlot>().ToList();
    }

    void Join(string name)
    {
        var slot = ShowLobbies().Single(s => s.LobbyName.text == name);
        // The join button is addressed under the slot's instance id.
        game.Run($"click {slot.gameObject.GetInstanceID()}/JoinButton");
    }

    string Loading => game.Find("Canvas/LoadingScreen/Text (TMP)").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void CompressConfigsKeepsEveryChangedSettingAndDropsDefaults()
    {
        string config = Path.Combine(game.Dir, "BepInEx", "config", "Tester.Sample.cfg");
        File.WriteAllText(config, "## Settings file was created by plugin Sample v1.0.0\n## Plugin GUID: Tester.Sample\n\n[General]\n\n## Max\n# Setting type: Int32\n# Default value: 10\nMax = 0\n\n" +
            "## Level\n# Setting type: Int32\n# Default value: 5\n# Acceptable value range: From 0 to 10\nLevel = 10\n\n## Same\n# Setting type: Int32\n# Default value: 3\nSame = 3\n\n[Empty]\n\n[Last]\n\n## Only\n# Setting type: Boolean\n# Default value: false\nOnly = true\n");
        string one = Path.Combine(game.Dir, "BepInEx", "config", "Tester.One.cfg");
        File.WriteAllText(one, "[General]\n\n## Flag\n# Setting type: Boolean\n# Default value: false\nFlag = true\n");
        // CompressConfigs drops the creator line, descriptions, type and default lines, settings
        // equal to their default like Same = 3, and sections left empty like [Empty], but keeps
        // the GUID line, range lines and each changed setting under its section.
        string blob = LMM_ModHandler.CompressConfigs();
        // The files are removed before asserting so a failure does not leave them in the shared
        // config folder.
        File.Delete(config);
        File.Delete(one);
        // Each file starts with LMM$ and its path relative to BepInEx, using the platform
        // separator.
        Assert.Contains($"LMM${Path.Combine("config", "Tester.Sample.cfg")}\n## Plugin GUID: Tester.Sample\n[General]\nMax = 0\n# Acceptable value range: From 0 to 10\nLevel = 10\n[Last]\nOnly = true\n", blob);
        Assert.Contains($"LMM${Path.Combine("config", "Tester.One.cfg")}\n[General]\nFlag = true\n", blob);
    }

    [Fact]
    public void HostingOpensTheHostPanelAndOpenLobbyUploadsTheProfile()
    {
        game.Run("click Canvas/MainButtons/HostButton");
        Assert.True(game.Find($"{GameFixture.Canvas}/Menu/ListPanel/Host").activeInHierarchy);
        var slots = game.Slots("Host").ToDictionary(s => s.ModInfo.Name);
        // Only Mod11 and Mod13 are offered; the disabled mods, Half and the saved profile's Mod14
        // are not.
        Assert.Equal(new[] { "Mod11", "Mod13" }, slots.Keys.OrderBy(x => x));
        string Label() => game.Find($"{Actions}/Host/SetAllPriority/Text").GetComponent<Text>().text;
        foreach (string next in new[] { "Set All Mods Auto", "Set All Required", "Set All Optional" })
        {
            // Each click changes the label, which steps through these three texts in order.
            game.Run($"click {Actions}/Host/SetAllPriority");
            Assert.Equal(next, Label());
        }
        Assert.Equal(ModSlotState.Required, slots["Mod11"].State);
        game.Run($"click {slots["Mod11"].gameObject.GetInstanceID()}", $"click {Actions}/Host/SetAllPriority", $"click {slots["Mod13"].gameObject.GetInstanceID()}");
        // These two states are what the upload below carries as -1 and 1.
        Assert.Equal((ModSlotState.Forced, ModSlotState.Preferred, "Set All Preferred"), (slots["Mod11"].State, slots["Mod13"].State, Label()));

        // A listener on a free port answers its one request with {}, a reply without a key, so
        // Open Lobby must fail.
        using var keyless = new HttpListener();
        int port = Catalogue.FreePort();
        keyless.Prefixes.Add($"http://127.0.0.1:{port}/");
        keyless.Start();
        keyless.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(Encoding.ASCII.GetBytes("{}")); t.Result.Response.Close(); });
        ModManager.ThunderstoreURL.Value = $"http://127.0.0.1:{port}";
        int lobbies = Directory.GetFiles(SteamMatchmaking.LobbyFolder).Length;
        game.Run($"click {Actions}/Host/OpenLobby");
        // Restored right after the click so later requests reach the package server again.
        ModManager.ThunderstoreURL.Value = game.Server.Url;
        Assert.Equal("Failed", game.Find($"{Actions}/Host/OpenLobby/Text").GetComponent<Text>().text);
        // A failed upload makes no lobby file.
        Assert.Equal(lobbies, Directory.GetFiles(SteamMatchmaking.LobbyFolder).Length);
        game.Run("wait 70");
        // After a wait the button label returns to Open Lobby.
        Assert.Equal("Open Lobby", game.Find($"{Actions}/Host/OpenLobby/Text").GetComponent<Text>().text);

        game.Run($"click {Actions}/Host/OpenLobby");
        Assert.False(game.Find(GameFixture.Canvas).activeSelf);
        Lobby hosted = GameNetworkManager.Instance.currentLobby.Value;
        Assert.Equal($"Hosting lobby {hosted.Id}", Loading);
        // LMM_Mods is 2 for Mod11 and Mod13.
        Assert.Equal(("0.1.6", ModManager.ModSyncKey, "2"), (hosted.GetData("LethalModManager"), hosted.GetData("LMM_Sync"), hosted.GetData("LMM_Mods")));
        string profile = Http.GetStringAsync($"{game.Server.Url}/api/experimental/legacyprofile/get/{ModManager.ModSyncKey}").Result;
        var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.ASCII.GetString(Convert.FromBase64String(profile.Replace("#lethalmodmanager\n", ""))));
        // Keys are folder name plus version; Mod13 set Preferred is stored as 1 and Mod11 set
        // Forced as -1.
        Assert.Equal(new Dictionary<string, int> { ["Tester-Mod13-1.0.0"] = 1, ["Tester-Mod11-1.0.0"] = -1 }, JsonConvert.DeserializeObject<Dictionary<string, int>>(data["Mods"].ToString()));
        Assert.Equal(LMM_ModHandler.CompressConfigs(), data["Configs"]);
    }

    [Fact]
    public void LobbyListMarksSyncLobbiesAndPutsThemFirst()
    {
        MakeLobby("Plain");
        SyncLobby("Synced", new() { ["Tester-Mod01-1.0.0"] = 1, ["Tester-Mod02-1.0.0"] = 0, ["Tester-Mod03-1.0.0"] = 1 });
        var slots = ShowLobbies();
        Assert.NotNull(game.Find("Canvas/LobbyList/ListContainer").GetComponent<VerticalLayoutGroup>());
        var synced = slots.Single(s => s.LobbyName.text == "Synced");
        Assert.Equal("Sync", synced.transform.Find("JoinButton/Text (TMP)").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal("1 / 4 (3 Mods | v73)", synced.playerCount.text);
        Assert.Equal("Join", slots.Single(s => s.LobbyName.text == "Plain").transform.Find("JoinButton/Text (TMP)").GetComponent<TextMeshProUGUI>().text);
        int lastLmm = slots.FindLastIndex(s => s.thisLobby.GetData("LethalModManager") != "");
        // Every lobby carrying a LethalModManager value must come before the first one without it.
        Assert.True(lastLmm < slots.FindIndex(s => s.thisLobby.GetData("LethalModManager") == ""));
    }

    [Fact]
    public void ForcedLobbySearchFiltersByTagAndFullLobbies()
    {
        ModManager.ForcedLobbySearch.Value = true;
        try
        {
            // The typed tag lowercased and cut to its first 19 characters equals this stored tag,
            // and the test expects it to match.
            MakeLobby("Tagged", ("tag", "abcdefghijklmnopqrs"));
            Lobby full = MakeLobby("TaggedFull", ("tag", "abcdefghijklmnopqrs"));
            // Four members in a four-place lobby makes it full, so it is left out until
            // IncludeFullLobbies is set.
            full.SetData("__members", "4");
            game.Run("click Canvas/MainButtons/ListLobbiesButton", "type Canvas/LobbyList/TagInput ABCDEFGHIJKLMNOPQRSTUVW");
            Assert.Equal(new[] { "Tagged" }, ShowLobbies().Select(s => s.LobbyName.text));
            ModManager.IncludeFullLobbies.Value = true;
            Assert.Equal(new[] { "Tagged", "TaggedFull" }, ShowLobbies().Select(s => s.LobbyName.text).OrderBy(x => x));
            game.Run("type Canvas/LobbyList/TagInput nothing-has-this");
            Assert.Empty(ShowLobbies());
            Assert.Equal("No available servers to join.", game.Find("Canvas/LobbyList/ServerListBlankText").GetComponent<TextMeshProUGUI>().text);
            Assert.True(game.Find("Canvas/LobbyList/ServerListBlankText").activeSelf);
        }
        finally
        {
            // Settings and the tag box are reset even on failure so later lobby lists are
            // unfiltered.
            ModManager.ForcedLobbySearch.Value = ModManager.IncludeFullLobbies.Value = false;
            game.Run("type Canvas/LobbyList/TagInput ");
        }
    }

    [Fact]
    public void JoiningASyncLobbyListsItsModsAndAnotherLobbyReplacesThem()
    {
        game.Run("click Canvas/MainButtons/ModsButton", $"click {GameFixture.Canvas}/Menu/ExitAction");
        Lobby a = SyncLobby("A", new() { ["Tester-Mod09-1.0.0"] = -1, ["Tester-Mod08-1.0.0"] = 1, ["Tester-Mod07-1.0.0"] = 0 });
        SyncLobby("B", new() { ["Tester-Mod04-1.0.0"] = 1 });
        Join("A");
        // A sync lobby whose mods differ from the installed ones stops the join with this message
        // and fills the LobbyMods panel.
        Assert.Equal("[LMM]: Your mods aren't the same as the hosts. (Please download the proper ones before joining.)", Loading);
        Assert.Equal(a.Id.Value, ModManager.JoiningLobbyId);
        var slots = game.Slots("LobbyMods").ToDictionary(s => s.ModInfo.Name);
        // -1, 1 and 0 in the profile show as Forced, Preferred and Optional.
        Assert.Equal((ModSlotState.Forced, ModSlotState.Preferred, ModSlotState.Optional), (slots["Mod09"].State, slots["Mod08"].State, slots["Mod07"].State));
        game.Run($"click {slots["Mod07"].gameObject.GetInstanceID()}", $"click {slots["Mod09"].gameObject.GetInstanceID()}");
        // Clicking moves Optional Mod07 to Preferred, while host-forced Mod09 stays Forced.
        Assert.Equal((ModSlotState.Forced, ModSlotState.Preferred), (slots["Mod09"].State, slots["Mod07"].State));
        game.Run($"click {slots["Mod07"].gameObject.GetInstanceID()}", $"click {Actions}/LobbyMods/ApplyAll");
        Assert.Equal((ModSlotState.Forced, ModSlotState.Preferred), (slots["Mod09"].State, slots["Mod07"].State));

        Join("B");
        // Joining another sync lobby replaces the list instead of adding to it.
        Assert.Equal(new[] { "Mod04 v1.0.0" }, game.Labels("LobbyMods"));

        ModManager.SharedRequiredInstantLoading.Value = true;
        Lobby c = SyncLobby("C", new() { ["Tester-Mod13-1.0.0"] = -1, ["Tester-Mod05-1.0.0"] = 0 });
        // With instant loading on, a lobby whose only required mod, Mod13, is installed is joined
        // at once, though optional Mod05 is missing.
        Join("C");
        ModManager.SharedRequiredInstantLoading.Value = false;
        Assert.Equal($"Joined lobby {c.Id}", Loading);

        Lobby expired = MakeLobby("Expired", ("LethalModManager", "0.1.6"), ("LMM_Sync", "expired"), ("LMM_Mods", "1"));
        // A sync key the server does not know lets the join go through directly.
        Join("Expired");
        Assert.Equal($"Joined lobby {expired.Id}", Loading);
    }

    [Fact]
    public void InstallAndLaunchFillsATempProfileAndJoinsTheLobbyAfterTheRestart()
    {
        string dir = GameFixture.MakeGameFolder(GameFixture.TempDir("lmm-join-"), QuickReloadTests.QuickLaunch, $"[Thunderstore Settings]\nThunderstoreURL = {game.Server.Url}\n");
        string name = "J-" + Path.GetFileName(dir);
        // Configs hold one entry for Mod09 and one whose path climbs out of the profile.
        Lobby lobby = SyncLobby(name, new() { ["Tester-Mod09-1.0.0"] = -1, ["Tester-Mod08-1.0.0"] = 1, ["Tester-Mod07-1.0.0"] = 0 },
            "LMM$config/Tester.Mod09.cfg\n[General]\nVersion = host\nLMM$../../outside.cfg\nbad = 1\n");
        // The child game shares this lobby folder so it can see the lobby made here; the name
        // carries the folder name to be unique.
        using (var child = new GameSession(dir, SteamMatchmaking.LobbyFolder))
        {
            child.WaitFor("Chainloader startup complete");
            child.Send("wait 60", "click Canvas/MainButtons/ListLobbiesButton", "wait 40");
            child.Send($"click {child.IdOf($"ServerName \"{name}\"", 1)}/JoinButton", "wait 5", $"click {Actions}/LobbyMods/Download");
            int restart = child.WaitFor("[Steam] Starting the game again");
            child.WaitFor($"Joined lobby {lobby.Id}", restart);
        }
        string profile = Path.Combine(dir, "LethalModManager", "TempProfiles", lobby.Id.ToString());
        Assert.True(File.Exists(Path.Combine(profile, "BepInEx", "plugins", "Tester-Mod09", "Mod09.dll")));
        Assert.True(File.Exists(Path.Combine(profile, "BepInEx", "plugins", "Tester-Mod08", "Mod08.dll")));
        // Only Forced and Preferred mods are installed into the temp profile named after the lobby
        // id; Optional Mod07 is not.
        Assert.False(Directory.Exists(Path.Combine(profile, "BepInEx", "plugins", "Tester-Mod07")));
        Assert.True(File.Exists(Path.Combine(profile, "BepInEx", "plugins", "veldaro-LethalModManager", "LethalModManager.dll")));
        Assert.True(File.Exists(Path.Combine(profile, "BepInEx", "core", "BepInEx.Preloader.dll")));
        // The config is written from the host's blob, without a trailing newline.
        Assert.Equal("[General]\nVersion = host", File.ReadAllText(Path.Combine(profile, "BepInEx", "config", "Tester.Mod09.cfg")));
        Assert.False(File.Exists(Path.Combine(profile, "BepInEx", "config", "Tester.Mod08.cfg")));
        // Resolved from profile/BepInEx, ../../outside.cfg would land in TempProfiles, and no file
        // may appear there.
        Assert.False(File.Exists(Path.Combine(dir, "LethalModManager", "TempProfiles", "outside.cfg")));
        // The downloaded package is also kept in ModStorage.
        Assert.True(File.Exists(Path.Combine(dir, "LethalModManager", "ModStorage", "Tester-Mod09-1.0.0.zip")));
        Assert.Equal("[General]\nenabled=true\ntargetAssembly=BepInEx\\core\\BepInEx.Preloader.dll\n", File.ReadAllText(Path.Combine(dir, "doorstop_config.ini")));
    }
}
