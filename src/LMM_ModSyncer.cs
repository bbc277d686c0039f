using BepInEx;
using Steamworks;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LethalModManager
{
    internal class LMM_ModSyncer
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SteamMatchmaking_OnLobbyCreated))]
        public static void OnLobbyCreated(Result result, Steamworks.Data.Lobby lobby) // Backup for LLL lobby data not being assigned for some reason?
        {
            if(result != Result.OK)
            {
                Debug.LogError($"Lobby could not be created! {result}");
                return;
            }
            if(ModManager.ModSyncKey == null) return;
            ModManager.MLS.LogInfo($"Lobby created");
            lobby.SetData("LethalModManager", ModManager.ModVersion);
            lobby.SetData("LMM_Sync", ModManager.ModSyncKey);
            // ToString never returns null, so the "-1" fallback is never used.
            lobby.SetData("LMM_Mods", ModManager.ModSyncCount.ToString() ?? "-1");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.ConfirmHostButton))]
        [HarmonyPriority(Priority.Last)]
        private static bool ConfirmHostButton(MenuManager __instance)
        {
            // The flag is consumed so only the one host confirmation it was set for skips the mod
            // menu.
            if(ModManager.OpeningLobby) // Bypass check if we're opening the lobby
            {
                ModManager.OpeningLobby = false;
                return true;
            } else {
                LMM_UI.LoadMenu("Host");
                return false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.Start))]
        private static void JoinLobbyAfterQuickReload(MenuManager __instance) // In case the mod is toggled, it would reload the game and forget about the joining intend since it's not in the invite list anymore
        {
            if(__instance.isInitScene) return;
            if(!ModManager.JoiningLobbyId.HasValue) return;
            Steamworks.Data.Lobby lobby = new Steamworks.Data.Lobby(ModManager.JoiningLobbyId.Value);
            GameNetworkManager.Instance.JoinLobby(lobby, lobby.Id);
            LMM_UI.LMM_Canvas.gameObject.SetActive(false);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.LobbyDataIsJoinable))]
        private static bool JoinLobbyToSync(GameNetworkManager __instance, Steamworks.Data.Lobby lobby, ref bool __result)
        {
            ModManager.MLS.LogFatal($"JOINING LOBBY");
            string sync_code = lobby.GetData("LMM_Sync");
            // The lobby being joined through the saved id, or one with no sync code, goes
            // through the game's normal joinable check.
            if(ModManager.JoiningLobbyId == lobby.Id.Value || BepInEx.Utility.IsNullOrWhiteSpace(sync_code)) return true; // No join code? (tell host to build a pack)
            ModManager.MLS.LogFatal($"JOINING LOBBY WITH MOD SYNC {sync_code}");
            using WebClient client = new WebClient();
            string url = $"{ModManager.ThunderstoreURL.Value}/api/experimental/legacyprofile/get/{Uri.EscapeDataString(sync_code)}";
            Dictionary<string, int> lmm_mods;
            string configs;
            // A profile that can't be fetched or read (server unreachable, code unknown or
            // expired, body not base64) leaves nothing to sync, so the join goes through the
            // game's normal joinable check, as for a lobby with no sync code.
            try
            {
                string join_data = client.DownloadString(url);
                ModManager.MLS.LogFatal(join_data);
                // The profile text carries a plain prefix line ahead of the base64 body, and it must
                // be stripped before decoding or FromBase64String throws.
                join_data = join_data.Replace("#lethalmodmanager\n", ""); // This prefix isn't base64
                join_data = Encoding.ASCII.GetString(Convert.FromBase64String(join_data));
                ModManager.MLS.LogFatal(join_data);
                Dictionary<string, object> lmm_data = JsonConvert.DeserializeObject<Dictionary<string, object>>(join_data);
                ModManager.MLS.LogWarning(lmm_data);
                // The "Mods" entry arrives as a JSON object inside an object-valued dictionary, so it
                // is re-serialized through ToString and parsed again into name-to-int pairs.
                lmm_mods = JsonConvert.DeserializeObject<Dictionary<string, int>>(lmm_data["Mods"].ToString()); // Due to ModProfile being sent as JSON with object values
                ModManager.MLS.LogWarning(lmm_mods);

                configs = lmm_data["Configs"].ToString();
            }
            catch (Exception ex)
            {
                ModManager.MLS.LogError($"Mod sync profile {sync_code} could not be read: {ex.Message}");
                return true;
            }
           
            if(ModManager.SharedRequiredInstantLoading.Value)
            {
                bool correct = true;
                foreach(KeyValuePair<string, int> mod_data in lmm_mods) // Check if Shared Mods and Disabled are correct (with version)
                {
                    // Only entries valued -1 are checked here; 1 and 0 map to Preferred and
                    // Optional below and never block instant loading.
                    if(mod_data.Value != -1) continue;
                    ModInfo mod_info = ModInfo.Parse(mod_data.Key);
                    ModManifestV1 user_mod_found;
                    if(LMM_ModHandler.UserMods.TryGetValue(mod_info.Full_Name, out user_mod_found))
                    {
                        // Both the exact version and the user's enabled flag must match; an
                        // installed but disabled mod still counts as wrong.
                        if(user_mod_found.Version == mod_info.Version && user_mod_found.UserEnabled)
                            continue;
                    }
                    correct = false;
                }
                // Instant join only when every -1 mod matches; otherwise fall through and show the
                // lobby mod list instead of joining.
                if(correct)
                {
                    return true;
                }
            }

            LMM_UI.ConfigsToDownload = configs;
            ModManager.MLS.LogFatal(configs);

            // Old slots are cleared before listing this lobby's mods; their coroutines are stopped
            // first so none keeps running on a destroyed object. Destroy waits for the end of the
            // frame, so the lobby's mods are added as new slots.
            for(int i = 0; i < LMM_UI.LP_LobbyMods.childCount; i++)
            {
                LMM_ModSlot m = LMM_UI.LP_LobbyMods.GetChild(i).GetComponent<LMM_ModSlot>();
                m.StopAllCoroutines();
                UnityEngine.Object.Destroy(m.gameObject);
            }

            foreach(KeyValuePair<string, int> mod_data in lmm_mods)
                LMM_UI.Instance.AddModToUI(mod_data.Key, LMM_UI.LP_LobbyMods, null, (mod_data.Value == 1) ? ModSlotState.Preferred : ((mod_data.Value == 0) ? ModSlotState.Optional : ModSlotState.Forced), true);
            LMM_UI.LoadMenu("LobbyMods");
            Debug.Log($"LMM: Lobby join denied! Attempted to join with invalid profile.{lobby.GetData("vers")} lobby id: {lobby.Id}");
            UnityEngine.Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, RoomEnter.Limited, "[LMM]: Your mods aren't the same as the hosts. (Please download the proper ones before joining.)"); // LethalConfig could break this
            __result = false;
            // Remembering the lobby id lets the menu rejoin after a reload and makes the next
            // joinable check skip the sync step.
            ModManager.JoiningLobbyId = lobby.Id.Value;
            return false;
        }
    }
}
