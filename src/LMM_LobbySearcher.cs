/*
 * Replaces and decorates the game's lobby browser through Harmony patches. When forced search is
 * on, the LoadServerList prefix skips the game's method and runs LobbyRedo, which clears the list,
 * builds its own Steam lobby query and restarts the game's loadLobbyListAndFilter coroutine with
 * the results. The postfix on that coroutine relabels the last slot in the container on each
 * callback and moves lobbies that carry LMM data to the top. The OnEnable postfix gives the
 * container a vertical layout so reordered slots stack without overlapping.
 */
using BepInEx;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LethalModManager
{
    internal class LMM_LobbySearcher
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyManager), "loadLobbyListAndFilter")]
        private static void LobbyListFilter(SteamLobbyManager __instance, ref IEnumerator __result)
        {
            // The result is wrapped rather than replaced, so the game still builds slots and the
            // two callbacks below edit them; both apply the same steps.
            __result = __result.HarmonyEnumerator(
                everyLoop: () =>
                {
                    // Only the last LobbySlot in hierarchy order is edited; before any slot exists
                    // this is null and nothing happens.
                    LobbySlot slot = __instance.levelListContainer.GetComponentsInChildren<LobbySlot>().LastOrDefault();
                    if (slot == null)
                        return;

                    Lobby lobby = slot.thisLobby;
                    // A non-blank LMM_Sync value relabels the join button "Sync".
                    if (!lobby.GetData("LMM_Sync").IsNullOrWhiteSpace())
                        slot.transform.Find<TextMeshProUGUI>("JoinButton/Text (TMP)").text = "Sync";

                    slot.LobbyName.text = lobby.GetData("name");
                    slot.playerCount.text = $"{lobby.MemberCount} / {lobby.MaxMembers}";
                    // For example, 3 of 4 members with LMM_Mods "42" and vers "50" shows "3 / 4
                    // (42 Mods | v50)".
                    if (!lobby.GetData("LMM_Mods").IsNullOrWhiteSpace())
                        slot.playerCount.text += $" ({lobby.GetData("LMM_Mods")} Mods | v{lobby.GetData("vers")})";

                    // Moving an LMM host's slot to first sibling lists it above the others, since
                    // the layout group stacks children in sibling order.
                    if (!lobby.GetData("LethalModManager").IsNullOrWhiteSpace())
                        slot.transform.SetAsFirstSibling();
                },
                everyEnumeratorLoop: (E) =>
                {
                    LobbySlot slot = __instance.levelListContainer.GetComponentsInChildren<LobbySlot>().LastOrDefault();
                    if (slot == null)
                        return;

                    Lobby lobby = slot.thisLobby;
                    if (!lobby.GetData("LMM_Sync").IsNullOrWhiteSpace())
                        slot.transform.Find<TextMeshProUGUI>("JoinButton/Text (TMP)").text = "Sync";

                    slot.LobbyName.text = lobby.GetData("name");
                    slot.playerCount.text = $"{lobby.MemberCount} / {lobby.MaxMembers}";
                    if (!lobby.GetData("LMM_Mods").IsNullOrWhiteSpace())
                        slot.playerCount.text += $" ({lobby.GetData("LMM_Mods")} Mods | v{lobby.GetData("vers")})";

                    if (!lobby.GetData("LethalModManager").IsNullOrWhiteSpace())
                        slot.transform.SetAsFirstSibling();
                }
            );
        }

        /// <summary>
        /// Being async void, the caller cannot await this, so the prefix returns at the first await
        /// while the request continues.
        /// </summary>
        private static async void LobbyRedo(SteamLobbyManager __instance)
        {
            // The flag is set before the await and cleared after it, so a second call during a
            // pending request does nothing.
            if (GameNetworkManager.Instance.waitingForLobbyDataRefresh)
                return;

            Coroutine loadLobbyListCoroutine = __instance.GetField<Coroutine>("loadLobbyListCoroutine");
            if (loadLobbyListCoroutine != null)
                __instance.StopCoroutine(loadLobbyListCoroutine);

            __instance.SetField("refreshServerListTimer", 0f);

            __instance.serverListBlankText.text = "Loading server list...";
            // Slots are found scene-wide, not just under the list container.
            LobbySlot[] LobbySlots = Object.FindObjectsOfType<LobbySlot>();
            foreach (LobbySlot Slot in LobbySlots)
                Object.Destroy(Slot.gameObject);

            Debug.Log("Requested server list");
            GameNetworkManager.Instance.waitingForLobbyDataRefresh = true;

            // Any setting other than Close or Far falls through to a worldwide search.
            LobbyQuery lobbyQuery = __instance.sortByDistanceSetting switch
            {
                (int)SteamLobbyManager.LobbyListDistanceSetting.Close => SteamMatchmaking.LobbyList.FilterDistanceClose(),
                (int)SteamLobbyManager.LobbyListDistanceSetting.Far => SteamMatchmaking.LobbyList.FilterDistanceFar(),
                _ => SteamMatchmaking.LobbyList.FilterDistanceWorldwide(),
            };
            // With challenge moons off, only lobbies whose "chal" value is "f" match.
            if (!__instance.GetField<bool>("sortWithChallengeMoons"))
                lobbyQuery = lobbyQuery.WithKeyValue("chal", "f");
            // The tag is cut to at most 19 characters and lowercased, so "MyTagThatIsVeryLongName"
            // becomes "mytagthatisverylong".
            if (__instance.serverTagInputField.text != string.Empty)
                lobbyQuery = lobbyQuery.WithKeyValue("tag", __instance.serverTagInputField.text[..Mathf.Min(19, __instance.serverTagInputField.text.Length)].ToLower());

            // A minimum of 0 free slots admits full lobbies and 1 excludes them; a null response
            // stays null through the conditional access.
            Lobby[] AllLobbies = (await lobbyQuery.WithSlotsAvailable(ModManager.IncludeFullLobbies.Value ? 0 : 1).RequestAsync())?.ToArray();

            Lobby[] currentLobbyList = __instance.SetField("currentLobbyList", AllLobbies);

            GameNetworkManager.Instance.waitingForLobbyDataRefresh = false;
            if (currentLobbyList != null)
            {
                Debug.Log("Got lobby list!");
                __instance.InvokeMethod("DebugLogServerList");
                __instance.serverListBlankText.gameObject.SetActive(currentLobbyList.Length == 0);
                __instance.serverListBlankText.text = "No available servers to join.";
                __instance.SetField("lobbySlotPositionOffset", 0f);
                // The game's own coroutine draws the slots, and the postfix above decorates them
                // as it runs.
                __instance.SetField("loadLobbyListCoroutine", __instance.StartCoroutine((IEnumerator)__instance.InvokeMethod("loadLobbyListAndFilter", currentLobbyList)));
            }
            else
            {
                Debug.Log("Lobby list is null after request.");
                __instance.serverListBlankText.gameObject.SetActive(true);
                __instance.serverListBlankText.text = "No available servers to join.";
            }
        }

        /// <summary>
        /// Ordered after the named mod's prefix on the same method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyManager), nameof(SteamLobbyManager.LoadServerList))]
        [HarmonyAfter("me.swipez.melonloader.morecompany")]
        private static bool UnfortunateForcedPatch(SteamLobbyManager __instance)
        {
            // Returning true lets the game's LoadServerList run; returning false skips it.
            if (!ModManager.ForcedLobbySearch.Value)
                return true;

            LobbyRedo(__instance);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyManager), "OnEnable")]
        private static void FixLobbySearchList(SteamLobbyManager __instance, Transform ___levelListContainer)
        {
            // The list is enabled again each time it is reopened; the components added the first
            // time are reused.
            ContentSizeFitter fitter = ___levelListContainer.GetComponent<ContentSizeFitter>();
            if (fitter == null) fitter = ___levelListContainer.gameObject.AddComponent<ContentSizeFitter>();
            // Sizing the container to its preferred height lets it grow with the slot count, while
            // childControlHeight false below keeps each slot's own height and spacing separates
            // them by 2 units.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            VerticalLayoutGroup verticalLayoutGroup = ___levelListContainer.GetComponent<VerticalLayoutGroup>();
            if (verticalLayoutGroup == null) verticalLayoutGroup = ___levelListContainer.gameObject.AddComponent<VerticalLayoutGroup>();
            verticalLayoutGroup.childControlHeight = false;
            verticalLayoutGroup.spacing = 2f;
        }
    }
}
