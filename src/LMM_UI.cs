/*
 * Builds and runs the in-game mod manager overlay for a BepInEx plugin. Awake loads the UI prefabs
 * from an embedded asset bundle and starts fetching Thunderstore data. Start clones the canvas,
 * wires the buttons and dropdowns, and fills the Local, Downloads, Host and Thunderstore lists.
 * Update polls shared static flags each frame. Other code reaches it mostly through those static
 * fields (UpdateUI, ResortUI, UpdateModSlots, AttemptQuickReload and the interactability queues).
 * Thunderstore paging works on LMM_ModHandler.TS_SearchChoice: search, sort and reverse reshape
 * it, then UpdatePage reuses or destroys slot objects to show one page.
 */
using BepInEx;
using LethalModManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LethalModManager
{
    /// <summary>
    /// Awake stores itself in Instance, and most state is static, so callbacks and other classes
    /// reach it without holding a reference.
    /// </summary>
    internal class LMM_UI : MonoBehaviour
    {
        public static LMM_UI Instance;

        /// <summary>
        /// Root of the cloned canvas. Update returns early while its GameObject is inactive.
        /// </summary>
        public static Transform LMM_Canvas;
        /// <summary>
        /// Holds one action group per panel name. LoadMenu shows only the group whose name matches
        /// the opened panel.
        /// </summary>
        public static Transform Actions;
        public static Transform ListPanel;
        /// <summary>
        /// The list of mods in the selected profile, and the template that Start copies for every
        /// other list panel.
        /// </summary>
        public static Transform LP_Local;
        /// <summary>
        /// These panels are made in Start as copies of LP_Local and named after the menu that
        /// LoadMenu opens with them.
        /// </summary>
        public static Transform LP_Thunderstore;
        public static Transform LP_Downloads;
        public static Transform LP_Host;
        public static Transform LP_Config;
        public static Transform LP_LobbyMods;
        public static Transform LP_LobbyConfigs;

        /// <summary>
        /// Prefab from the bundle, copied once per mod slot in AddModToUI.
        /// </summary>
        public static GameObject ModSlotTemp;
        /// <summary>
        /// Canvas prefab. Awake applies the scaling settings to it before Start instantiates it, so
        /// the copy inherits them.
        /// </summary>
        public static GameObject ModManagerCanvas;
        /// <summary>
        /// When set, Update restarts the game as soon as no download is queued and no mod is
        /// extracting.
        /// </summary>
        public static bool AttemptQuickReload = false;
        /// <summary>
        /// Lobby id written into the Doorstop settings on a quick reload.
        /// </summary>
        public static ulong? AttemptQuickLobby = null;

        /// <summary>
        /// Requests one UpdateModSlot pass over the Host, Local and Downloads slots on the next
        /// visible frame.
        /// </summary>
        public static bool UpdateModSlots = false;

        /// <summary>
        /// Set when Start fails. Update then does nothing, so the same error isn't logged every
        /// frame.
        /// </summary>
        public static bool BreakUI = false;
        /// <summary>
        /// Requests ResortData on the next visible frame.
        /// </summary>
        public static bool ResortUI = false;
        /// <summary>
        /// UpdateUI and SwitchedPanel force the scroll adjustment at the end of Update even when
        /// the canvas size hasn't changed. Both are cleared once it runs.
        /// </summary>
        public static bool UpdateUI = true;
        public static bool SwitchedPanel = true;
        /// <summary>
        /// Values seen on the last checked frame, used to detect a canvas that was just shown or a
        /// screen that was resized.
        /// </summary>
        public static bool PreviousActive = false;
        public static float PreviousWidth = 0f;
        public static float PreviousHeight = 0f;

        /// <summary>
        /// Time.time until which the Open Lobby button reads Failed. Update clears it once that
        /// time has passed.
        /// </summary>
        public static float? FailedOpenLobby = null;
        /// <summary>
        /// Config text received for a lobby. The Install/Launch button reads it, and closing the
        /// menu clears it.
        /// </summary>
        public static string ConfigsToDownload = null;

        /// <summary>
        /// Buttons waiting to be made non-interactive or interactive. Update drains both lists on
        /// its next call, the Disable list before the Enable list.
        /// </summary>
        public static List<Button> DisableInteracts = new List<Button>();
        public static List<Button> EnableInteracts = new List<Button>();

        /// <summary>
        /// Shows the mod named by DepString under Parent. Unless IgnoreExisting is set, a slot
        /// whose ModInfo has the same Full_Name is reused: it takes the new string, so another
        /// version replaces the old one in place, it is refreshed, and no slot is added. Otherwise
        /// a new slot is built from ModSlotTemp. Manifest and State only apply to a new slot; a
        /// reused slot keeps its own.
        /// </summary>
        public void AddModToUI(string DepString, Transform Parent, ModManifestV1 Manifest = null, ModSlotState State = ModSlotState.Enabled, bool IgnoreExisting = false)
        {
            if (!IgnoreExisting)
                for (int i = 0; i < Parent.childCount; i++)
                {
                    ModInfo Mod = ModInfo.Parse(DepString);
                    LMM_ModSlot uTMM_ModSlot = Parent.GetChild(i).GetComponent<LMM_ModSlot>();
                    if (uTMM_ModSlot.ModInfo.Full_Name != Mod.Full_Name)
                        continue;

                    uTMM_ModSlot.SetModInfo(DepString);
                    uTMM_ModSlot.UpdateBorderByState();
                    uTMM_ModSlot.UpdateModSlot();
                    UpdateUI = true;
                    return;
                }

            LMM_ModSlot New = Instantiate(ModSlotTemp).AddComponent<LMM_ModSlot>();
            New.ModManifest = Manifest;
            New.SetState(State);
            New.UpdateBorderByState();
            New.SetModInfo(DepString);
            New.UpdateModSlot();
            New.transform.SetParent(Parent);
            // SetParent keeps the world transform by default, which can leave a scale other than
            // one under a scaled canvas, so the local scale is reset.
            New.transform.localScale = Vector3.one;
            UpdateUI = true;
        }

        /// <summary>
        /// Runs before Start. It loads the bundle from the embedded resource, keeps the two
        /// prefabs, and starts the Thunderstore data fetch. If the bundle fails to load, it logs
        /// and returns with ModSlotTemp and ModManagerCanvas still null, so Start then throws when
        /// instantiating and sets BreakUI.
        /// </summary>
        void Awake()
        {
            LMM_UI.Instance = this;
            AssetBundle AB = null;
            try
            {
                AB = AssetBundle.LoadFromMemory(Resource1.LethalModManagerUI);
            }
            catch (Exception e) { ModManager.MLS.LogError(e); }

            if (AB == null)
            {
                ModManager.MLS.LogWarning("LethalModManager could not load, WHAT.");
                return;
            }
            ModManager.MLS.LogWarning("LethalModManagerUI has loaded.");

            ModSlotTemp = AB.LoadAsset("ModSlotV2.prefab") as GameObject;
            ModManagerCanvas = AB.LoadAsset("LMM_Canvas.prefab") as GameObject;

            // ScaleUI picks between scaling with screen size and a constant pixel size. The
            // width-to-height match value only has an effect in the first mode.
            ModManagerCanvas.GetComponent<CanvasScaler>().uiScaleMode = ModManager.ScaleUI.Value ? CanvasScaler.ScaleMode.ScaleWithScreenSize : CanvasScaler.ScaleMode.ConstantPixelSize;
            ModManagerCanvas.GetComponent<CanvasScaler>().matchWidthOrHeight = ModManager.ScaleBetweenWidthToHeight.Value;

            UnityEngine.Object.DontDestroyOnLoad(ModManagerCanvas);
            // Task.Run keeps the fetch off Unity's main thread. The ForceUpdateUponOpening value
            // is passed through unchanged.
            Task.Run(() => LMM_ModHandler.LoadThunderstoreData(ModManager.ForceUpdateUponOpening.Value));
        }

        /// <summary>
        /// Per-frame driver. A pending restart is handled first, then the interactability queues.
        /// Only while the canvas is shown does it handle lobby-failure text, re-sorting, slot
        /// refreshes, one new download, and a scroll re-fit when something changed.
        /// </summary>
        void Update()
        {
            if (LMM_UI.Instance == null || LMM_UI.BreakUI) return;

            // A requested restart waits for the download queue and the extraction set to empty.
            // The flags are appended to DoorstopSettings and the whole list is written to
            // doorstop_config.ini in the game folder. The game is then launched again through
            // Steam's URI by the shell, and this process is killed, so nothing after this runs.
            if (LMM_UI.AttemptQuickReload && LMM_ModHandler.QueuedDownloads.Count <= 0 && !(LMM_ModHandler.ExtractingMods.Count > 0))
            {
                LMM_UI.AttemptQuickReload = false;
                ModManager.DoorstopSettings.Add("isQuickReloaded=true");
                // Records whether the running game has Steam disabled (LAN) or not (Online).
                ModManager.DoorstopSettings.Add("reloadLaunchMode=" + ((GameNetworkManager.Instance?.disableSteam).Value ? "LAN" : "Online"));
                if (LMM_UI.AttemptQuickLobby.HasValue) ModManager.DoorstopSettings.Add("joiningLobbyId=" + LMM_UI.AttemptQuickLobby);
                File.WriteAllLines(Path.Combine(BepInEx.Paths.GameRootPath, "doorstop_config.ini"), ModManager.DoorstopSettings);

                Process proc = new Process
                {
                    StartInfo = new ProcessStartInfo("steam://rungameid/1966720") { UseShellExecute = true }
                };
                ModManager.MLS.LogWarning(proc.Start());
                Process.GetCurrentProcess().Kill();
                return;
            }
            #region UpdateInteractability
            // Each loop sets the first button and removes it until its list is empty. These loops
            // run even while the canvas is hidden.
            for (  ; LMM_UI.DisableInteracts.Count > 0; ) { LMM_UI.DisableInteracts[0].interactable = false; LMM_UI.DisableInteracts.Remove(LMM_UI.DisableInteracts[0]); }
            for (  ; LMM_UI.EnableInteracts.Count > 0; ) { LMM_UI.EnableInteracts[0].interactable = true; LMM_UI.EnableInteracts.Remove(LMM_UI.EnableInteracts[0]); }
            #endregion

            if (!LMM_UI.LMM_Canvas.gameObject.activeSelf) return;

            #region FailedLobbyOpen
            if (LMM_UI.FailedOpenLobby != null)
            {
                // Once the deadline passes, the field becomes null and this same frame writes Open
                // Lobby back. Until then the label reads Failed.
                if (LMM_UI.FailedOpenLobby <= Time.time) LMM_UI.FailedOpenLobby = null;

                Actions.Find<Text>("Host/OpenLobby/Text").text = LMM_UI.FailedOpenLobby == null ? "Open Lobby" : "Failed";
            }
            #endregion
            #region ResortUI
            // Applies the arrow rotation for the current reverse flag before re-sorting, the same
            // rotation CB_Reverse sets.
            if (LMM_UI.ResortUI)
            {
                LMM_UI.ResortUI = false;
                if (LMM_UI.Actions != null)
                    Actions.Find<RectTransform>("Thunderstore/ReverseSort/Text").eulerAngles = new Vector3(0f, 0f, LMM_ModHandler.TS_Reversed ? 90 : -90);

                ResortData();
            }

            if (LMM_UI.UpdateModSlots)
            {
                LMM_UI.UpdateModSlots = false;
                for (int i = 0; i < LMM_UI.LP_Host.childCount; i++)
                    LMM_UI.LP_Host.GetChild(i).GetComponent<LMM_ModSlot>().UpdateModSlot();
                for (int i = 0; i < LMM_UI.LP_Local.childCount; i++)
                    LMM_UI.LP_Local.GetChild(i).GetComponent<LMM_ModSlot>().UpdateModSlot();
                for (int i = 0; i < LMM_UI.LP_Downloads.childCount; i++)
                    LMM_UI.LP_Downloads.GetChild(i).GetComponent<LMM_ModSlot>().UpdateModSlot();
            }
            #endregion

            #region AddDownloads
            // Only one finished download is added per frame. The file name without its extension
            // is passed as the dependency string, and AddModToUI reuses an existing Downloads slot
            // of the same mod.
            if (LMM_ModHandler.DownloadedMods.Count > 0)
            {
                string ModPath = LMM_ModHandler.DownloadedMods.FirstOrDefault();

                LMM_ModHandler.DownloadedMods.Remove(ModPath);
                AddModToUI(Path.GetFileNameWithoutExtension(ModPath), LMM_UI.LP_Downloads);
            }
            #endregion

            #region AdjustScale
            // The left operand is read before the assignment runs. So this is true when the canvas
            // was already active last frame, and false on the frame it became active.
            bool PreviousActiveState = PreviousActive == (PreviousActive = LMM_UI.LMM_Canvas.gameObject.activeSelf);

            float width = LMM_UI.LMM_Canvas.Find<RectTransform>(null).rect.width;
            float height = LMM_UI.LMM_Canvas.GetComponent<RectTransform>().rect.height;

            // The re-fit is skipped only when nothing forced it, the canvas was already active,
            // and its size is unchanged. Because && stops at the first false test, the stored
            // width and height are only overwritten when every test before them passes.
            if (!UpdateUI && !SwitchedPanel && PreviousActiveState == true && PreviousWidth == (PreviousWidth = width) && PreviousHeight == (PreviousHeight = height))
                return;

            UpdateUI = false;
            SwitchedPanel = false;

            // Re-fits the scroll content of each list except LP_Config and LP_LobbyConfigs.
            LMM_Utils.AdjustScroll(LMM_UI.LP_Local);
            LMM_Utils.AdjustScroll(LMM_UI.LP_Thunderstore);
            LMM_Utils.AdjustScroll(LMM_UI.LP_Downloads);
            LMM_Utils.AdjustScroll(LMM_UI.LP_Host);
            LMM_Utils.AdjustScroll(LMM_UI.LP_LobbyMods);
            #endregion
        }

        /// <summary>
        /// Shows the page of TS_SearchChoice that starts at Offset, reusing slot objects and adding
        /// or destroying slots so one page's worth remain. Offset is clamped to the start of the
        /// last page. With 30 results and 12 per page, (30 - 1) / 12 floors to 2, so the largest
        /// offset is 24. An Offset of 36 becomes 24, End is 30, and six slots are shown. With no
        /// results the bound is 0, and every slot is removed.
        /// </summary>
        public void UpdatePage(int Offset)
        {
            if (LMM_ModHandler.TS_SearchChoice == null)
                return;
            int cModCount = LMM_ModHandler.TS_SearchChoice.Count;

            ModManager.MLS.LogWarning($"{Offset} | {cModCount} | {LMM_ModHandler.TS_Count} | {Math.Max(0, Mathf.FloorToInt((((float)cModCount) - 1) / LMM_ModHandler.TS_Count) * LMM_ModHandler.TS_Count)}");

            Offset = Math.Clamp(Offset, 0, Math.Max(0, Mathf.FloorToInt((((float)cModCount) - 1) / LMM_ModHandler.TS_Count) * LMM_ModHandler.TS_Count));
            int End = Math.Min(Offset + LMM_ModHandler.TS_Count, cModCount);
            int Counter = 0;
            for (Counter = 0; Counter < End - Offset; Counter++)
            {
                // Existing slots are refilled with the listing's creator, name and first version.
                // When the page needs more slots than exist, AddModToUI creates the rest.
                if (Counter < LMM_UI.LP_Thunderstore.childCount)
                {
                    LMM_ModSlot cMod = LMM_UI.LP_Thunderstore.GetChild(Counter).GetComponent<LMM_ModSlot>();
                    // A child without a slot component is skipped, leaving that row as it was.
                    if (!cMod) continue;

                    var Mod = LMM_ModHandler.TS_SearchChoice[Counter + Offset];
                    cMod.SetModInfo(Mod.Creator, Mod.Name, Mod?.Versions?.FirstOrDefault()?.Version);
                    cMod.UpdateModSlot(true);
                    continue;
                }

                AddModToUI(LMM_ModHandler.TS_SearchChoice[Counter + Offset].Versions.FirstOrDefault()?.Full_Version, LMM_UI.LP_Thunderstore);
            }

            // Children past the page's item count are removed. Destroy takes effect at the end of
            // the frame, so childCount doesn't shrink during this loop and each index stays valid.
            // Coroutines are stopped first so none keep running on a slot being removed.
            for (Counter = Math.Min(Offset + LMM_ModHandler.TS_Count, cModCount) - Offset; Counter < LMM_UI.LP_Thunderstore.childCount; Counter++)
            {
                LMM_ModSlot cMod = LMM_UI.LP_Thunderstore.GetChild(Counter).GetComponent<LMM_ModSlot>();
                cMod.StopAllCoroutines();
                UnityEngine.Object.Destroy(cMod.gameObject);
                continue;
            }
            // The page field shows a one-based page number: offset 24 with 12 per page gives
            // ceil(36 / 12) = 3. SetTextWithoutNotify writes it without calling the field's change
            // listeners.
            LMM_ModHandler.TS_Offset = Offset;
            Actions.Find<InputField>("Thunderstore/InputPage").SetTextWithoutNotify($"{Math.Ceiling((float)(LMM_ModHandler.TS_Offset + LMM_ModHandler.TS_Count) / LMM_ModHandler.TS_Count)}");
            UpdateUI = true;
            SwitchedPanel = true;
        }

        /// <summary>
        /// Opens the manager and shows the list panel and action group named MenuName, hiding their
        /// siblings. It then points the ScrollRect at that panel. Any exception is logged as a
        /// warning and not rethrown.
        /// </summary>
        public static void LoadMenu(string MenuName)
        {
            try
            {
                LMM_UI.LMM_Canvas.gameObject.SetActive(true);

                var Panel = LMM_UI.ListPanel.Find<RectTransform>(MenuName);
                LMM_Utils.HideOthersInParent(Panel);
                LMM_Utils.HideOthersInParent(LMM_UI.Actions.Find(MenuName));

                LMM_UI.ListPanel.Find<ScrollRect>(null).content = Panel;
                UpdateUI = true;
                SwitchedPanel = true;
            }
            catch (Exception e) { ModManager.MLS.LogWarning(e.Message); }
        }

        /// <summary>
        /// Flips the direction flag and reverses the current list in place instead of re-sorting,
        /// then shows the first page. The label text is turned 90 or -90 degrees to act as an
        /// arrow.
        /// </summary>
        private void CB_Reverse()
        {
            LMM_ModHandler.TS_Reversed = !LMM_ModHandler.TS_Reversed;
            LMM_UI.Actions.Find<RectTransform>("Thunderstore/ReverseSort/Text").eulerAngles = new Vector3(0f, 0f, LMM_ModHandler.TS_Reversed ? 90 : -90);
            LMM_ModHandler.TS_SearchChoice.Reverse();
            UpdatePage(0);
        }
        /// <summary>
        /// Called by the sort dropdown with the chosen index. ResortData reads that option's label.
        /// </summary>
        private void CB_CSV(int Value) => ResortData(Value);

        /// <summary>
        /// Reads the chosen option's label, strips the suffix and parses the rest, so 18 Results
        /// gives 18. Anything unparseable falls back to 12. UpdatePage then re-clamps the current
        /// offset for the new page size.
        /// </summary>
        private void CB_CPV(int Value)
        {
            LMM_ModHandler.TS_Count = int.TryParse(LMM_UI.Actions.Find<Dropdown>("Thunderstore/CountDropdown").options[Value].text.Replace(" Results", ""), out int NewCount) ? NewCount : 12;

            UpdatePage(LMM_ModHandler.TS_Offset);
        }

        /// <summary>
        /// Rebuilds TS_SearchChoice from the full TS_Search list each time, so searches don't
        /// stack. Both sides are upper-cased, making the name or latest-description match
        /// case-insensitive. A leading semicolon is removed and also drops listings tagged Modpacks
        /// and those whose first version has 10 or more dependencies. A null dependency list makes
        /// the comparison false, so those listings are dropped too. The result keeps TS_Search's
        /// order and isn't re-sorted here.
        /// </summary>
        private void CB_CS()
        {
            string Text = LMM_UI.Actions.Find<InputField>("Thunderstore/Search").text.ToUpper();
            LMM_ModHandler.TS_SearchChoice = LMM_ModHandler.TS_Search;
            if (Text.StartsWith(";"))
            {
                Text = Text[1..];
                LMM_ModHandler.TS_SearchChoice = LMM_ModHandler.TS_SearchChoice.Where(x => !x.Tags.Contains("Modpacks") && x.Versions.FirstOrDefault()?.Dependencies?.Count < 10).ToList();
            }
            LMM_ModHandler.TS_SearchChoice = [.. LMM_ModHandler.TS_SearchChoice.Where(x => x.Full_Name.ToUpper().Contains(Text) || x.Versions.FirstOrDefault().Desc.ToUpper().Contains(Text))];
            UpdatePage(0);
        }

        /// <summary>
        /// The paging buttons only compute a target offset. UpdatePage clamps it, so stepping past
        /// either end lands on the first or last page.
        /// </summary>
        private void CB_FP() => UpdatePage(0);
        private void CB_DBP() => UpdatePage(LMM_ModHandler.TS_Offset - (2 * LMM_ModHandler.TS_Count));
        private void CB_BP() => UpdatePage(LMM_ModHandler.TS_Offset - LMM_ModHandler.TS_Count);
        /// <summary>
        /// The typed page is one-based: page 3 with 12 per page asks for offset 24.
        /// </summary>
        private void CB_CIP(string Input) => UpdatePage((int.Parse(Input) - 1) * LMM_ModHandler.TS_Count);
        private void CB_NP() => UpdatePage(LMM_ModHandler.TS_Offset + LMM_ModHandler.TS_Count);
        private void CB_DNP() => UpdatePage(LMM_ModHandler.TS_Offset + (2 * LMM_ModHandler.TS_Count));
        /// <summary>
        /// Takes the last whole multiple of the page size. 30 results at 12 per page give 24. 24
        /// results also give 24, which UpdatePage's clamp brings down to 12.
        /// </summary>
        private void CB_LP() => UpdatePage(Mathf.FloorToInt((float)LMM_ModHandler.TS_SearchChoice.Count / LMM_ModHandler.TS_Count) * LMM_ModHandler.TS_Count);

        /// <summary>
        /// Sorts TS_SearchChoice in place by the option at Value, or by the dropdown's current
        /// choice, then applies the reverse flag and redraws the current page. Every comparison
        /// puts y before x, so each order is descending (newest, most or largest first), and
        /// TS_Reversed turns it ascending. Unknown labels fall into the Last Updated order. It
        /// returns without sorting when the dropdown can't be found, which includes calls made
        /// before Start has set Actions.
        /// </summary>
        public void ResortData(int? Value = null)
        {

            Transform SortingOption = Actions?.Find("Thunderstore/SortDropdown");
            Dropdown SortingDropdown = SortingOption?.GetComponent<Dropdown>();

            if (SortingDropdown == null) return;

            string cResort = SortingDropdown.options[Value ?? SortingDropdown.value]?.text ?? "Last Updated";

            switch (cResort)
            {
                default:
                case "Last Updated":
                    LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Updated.CompareTo(x.Updated));
                    break;
                case "Last Released":
                    LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Created.CompareTo(x.Created));
                    break;
                case "Most Downloads":
                    LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Downloads.CompareTo(x.Downloads));
                    break;
                case "Most Dependents":
                    // ModpackVersionCheck picks which dependents count is compared: All, Latest,
                    // or the default kind. SpecificModVersionDependents switches from the
                    // listing's count to its first version's count.
                    switch (ModManager.ModpackVersionCheck.Value)
                    {
                        default:
                            if (ModManager.SpecificModVersionDependents.Value)
                                LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.FirstOrDefault().OnceDependents.CompareTo(x.Versions.FirstOrDefault().OnceDependents));
                            else
                                LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.OnceDependents.CompareTo(x.OnceDependents));
                            break;
                        case DependentVersionChecks.All:
                            if (ModManager.SpecificModVersionDependents.Value)
                                LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.FirstOrDefault().Dependents.CompareTo(x.Versions.FirstOrDefault().Dependents));
                            else
                                LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Dependents.CompareTo(x.Dependents));
                            break;
                        case DependentVersionChecks.Latest:
                            if (ModManager.SpecificModVersionDependents.Value)
                                LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.FirstOrDefault().CurrentDependents.CompareTo(x.Versions.FirstOrDefault().CurrentDependents));
                            else
                                LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.CurrentDependents.CompareTo(x.CurrentDependents));
                            break;
                    }
                    break;
                case "Most Likes":
                    LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Likes.CompareTo(x.Likes));
                    break;
                case "Most Dependencies":
                    // CountFlattenedDependencies picks the first version's FilteredDependencies
                    // list over its direct Dependencies for the count.
                    if (ModManager.CountFlattenedDependencies.Value)
                        LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.FirstOrDefault().FilteredDependencies.Count.CompareTo(x.Versions.FirstOrDefault().FilteredDependencies.Count));
                    else
                        LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.FirstOrDefault().Dependencies.Count.CompareTo(x.Versions.FirstOrDefault().Dependencies.Count));
                    break;
                case "Most Versions":
                    LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.Count().CompareTo(x.Versions.Count()));
                    break;
                case "Latest Size":
                    LMM_ModHandler.TS_SearchChoice.Sort((ModListing x, ModListing y) => y.Versions.FirstOrDefault().Size.CompareTo(x.Versions.FirstOrDefault().Size));
                    break;
            }

            // Sorting above always yields descending order, so reversing here is what keeps the
            // flag in effect across re-sorts.
            if (LMM_ModHandler.TS_Reversed)
                LMM_ModHandler.TS_SearchChoice?.Reverse();

            // The offset is kept, so a re-sort stays on the same page.
            UpdatePage(LMM_ModHandler.TS_Offset);
        }

        /// <summary>
        /// Rebuilds the profile dropdown in this order: Main Directory, one TEMP: entry per
        /// temp-profile folder, one entry per saved profile, and an ALT: entry when the running
        /// profile lies outside those locations. With Select, it also points the dropdown at the
        /// running profile. Nothing is selected for the main directory.
        /// </summary>
        public void UpdateProfileSelection(Dropdown ProfileSelectionDropdown,  bool Select = false)
        {
            ProfileSelectionDropdown.ClearOptions();

            ProfileSelectionDropdown.AddOptions(["Main Directory"]);
            List<string> Temps = [.. Directory.GetDirectories(ModManager.DIR_TempProfiles.FullName).Select(x => "TEMP: " + Path.GetFileName(x))];
            ProfileSelectionDropdown.AddOptions(Temps);
            List<string> Profiles = [.. Directory.GetDirectories(ModManager.DIR_Profiles.FullName).Select(Path.GetFileName)];
            ProfileSelectionDropdown.AddOptions(Profiles);

            string cParent = ModManager.DIR_CurrentProfile.Parent.FullName;
            ModManager.MLS.LogFatal(cParent); ModManager.MLS.LogFatal(ModManager.DIR_LethalCompany.FullName);
            // Classifies the running profile. A parent equal to the profiles folder gives LMM, a
            // parent equal to the temp folder gives TEMP, being the game folder itself gives MAIN,
            // and anything else gives ALT.
            string cState = ModManager.DIR_Profiles.FullName == cParent ? "LMM" : ModManager.DIR_TempProfiles.FullName == cParent ? "TEMP" : ModManager.DIR_LethalCompany.FullName == ModManager.DIR_CurrentProfile.FullName ? "MAIN" : "ALT";

            if (cState == "ALT")
            {
                ProfileSelectionDropdown.AddOptions(["ALT: " + ModManager.DIR_CurrentProfile.Name]);
                if (Select) ProfileSelectionDropdown.value = ProfileSelectionDropdown.options.Count;
            }
            else if (cState != "MAIN")
            {
                // Saved profiles are listed by bare folder name and temp ones with the TEMP:
                // prefix, so the searched text is built the same way.
                if (Select) ProfileSelectionDropdown.value = ProfileSelectionDropdown.options.FindIndex(x => x.text == (cState == "TEMP" ? "TEMP: " : "") + ModManager.DIR_CurrentProfile.Name);
            }
        }

        /// <summary>
        /// Builds the live UI from the loaded prefabs. Actions must be set before its controls are
        /// wired and before ResortData runs. The list panels must exist before mods are added to
        /// them. Any exception disables the whole UI through BreakUI.
        /// </summary>
        void Start()
        {
            try
            {
                // The copy is placed beside the scene's object named Canvas, under the same
                // parent.
                LMM_Canvas = UnityEngine.Object.Instantiate(ModManagerCanvas, GameObject.Find("Canvas").transform.parent, false).transform;

                LMM_Canvas.Find<Button>("Menu/Local_Show").onClick.AddListener(() => LMM_UI.LoadMenu("Local"));
                LMM_Canvas.Find<Button>("Menu/TS_Show").onClick.AddListener(() => LMM_UI.LoadMenu("Thunderstore"));
                LMM_Canvas.Find<Button>("Menu/Downloads_Show").onClick.AddListener(() => LMM_UI.LoadMenu("Downloads"));

                // Closing the menu also drops the pending lobby configs and lobby id.
                LMM_Canvas.Find<Button>("Menu/ExitAction").onClick.AddListener(() => { ConfigsToDownload = null; ModManager.JoiningLobbyId = null; LMM_Canvas.gameObject.SetActive(false); });
                LMM_Canvas.Find<Button>("Menu/Reload").onClick.AddListener(() => LMM_ModHandler.UpdateThunderstoreData());
                LMM_Canvas.Find<Text>("LMM/Text").text = $"LethalModManager v{ModManager.ModVersion} by Veldaro";

                #region ActionSetup
                Actions = LMM_Canvas.Find("Menu/Actions");
                #region Local
                InputField          SaveProfileInput =          Actions.Find<InputField>("Local/SaveProfile");
                Text                SaveProfileButtonText =     Actions.Find<Text>("Local/SaveProfileButton/Text");
                Dropdown            ProfileSelectionDropdown =  Actions.Find<Dropdown>("Local/ProfileSelectionDropdown");
                // This runs before the listener below is added, so filling and selecting here
                // doesn't reload the Local list.
                LMM_UI.Instance.UpdateProfileSelection(ProfileSelectionDropdown, true);
                Text                ProfileDropdownText =       Actions.Find<Text>("Local/ProfileSelectionDropdown/Text");
                // On a new selection, the Save field is filled with the profile name (left empty
                // for TEMP: and ALT: entries). The Local list is cleared and then refilled from
                // that profile's plugins folder.
                ProfileSelectionDropdown.onValueChanged.AddListener(Value =>
                {
                    string ProfileName = ProfileSelectionDropdown.options[Value].text;
                    SaveProfileInput.text = ProfileName.StartsWith("TEMP:") || ProfileName.StartsWith("ALT:") ? "" : ProfileName;

                    for (int i = 0; i < LMM_UI.LP_Local.childCount; i++)
                    {
                        LMM_ModSlot uTMM_ModSlot = LMM_UI.LP_Local.GetChild(i).GetComponent<LMM_ModSlot>();
                        uTMM_ModSlot.StopAllCoroutines();
                        UnityEngine.Object.Destroy(uTMM_ModSlot.gameObject);
                    }

                    // The plugins folder follows the label prefix. TEMP: maps into the
                    // temp-profiles folder using the name after the six-character prefix. ALT:
                    // maps to the running BepInEx plugin path, and Main Directory to the game
                    // folder. Any other label maps to the saved profile of that name.
                    string PluginPath = ProfileName.StartsWith(@"TEMP: ") ? Path.Combine(ModManager.DIR_TempProfiles.FullName, ProfileName[6..], "BepInEx", "plugins") : ProfileName.StartsWith(@"ALT: ") ? BepInEx.Paths.PluginPath : ProfileName == "Main Directory" ? Path.Combine(ModManager.DIR_LethalCompany.FullName, "BepInEx", "plugins") : Path.Combine(ModManager.DIR_Profiles.FullName, ProfileName, "BepInEx", "plugins");
                    ModManager.MLS.LogInfo(PluginPath);
                    // IgnoreExisting is passed because the old slots are only destroyed at the end
                    // of the frame. The usual Full_Name check would otherwise find and update
                    // those slots instead of adding new ones.
                    foreach (KeyValuePair<string, ModManifestV1> Mod in LMM_ModHandler.GetMods(PluginPath))
                        LMM_UI.Instance.AddModToUI($"{Mod.Key}-{Mod.Value.Version}", LMM_UI.LP_Local, Mod.Value, ModSlotState.Enabled, true);

                    LMM_UI.UpdateUI = true;
                    LMM_UI.SwitchedPanel = true;
                });
                char[] InvalidPathChars = Path.GetInvalidFileNameChars();
                ModManager.MLS.LogFatal(InvalidPathChars);
                SaveProfileButtonText.text = "New Profile";
                // Strips characters the OS rejects in file names as the user types, so My:Pack
                // becomes MyPack, and restores the caret position read before the rewrite. The
                // button then reads Delete Profile when a saved profile folder of that name
                // exists, otherwise New Profile.
                SaveProfileInput.onValueChanged.AddListener(Value =>
                {
                    string clean = string.Join("", Value.Where(x => !InvalidPathChars.Contains(x)));

                    int LastPosition = SaveProfileInput.caretPosition;
                    SaveProfileInput.SetTextWithoutNotify(clean);
                    SaveProfileInput.caretPosition = LastPosition;

                    SaveProfileButtonText.text = Directory.Exists(Path.Combine(ModManager.DIR_Profiles.FullName, clean)) ? "Delete Profile" : "New Profile";
                });
                // The button's label decides the action, and empty names and Main Directory are
                // ignored. Deleting removes the saved profile folder with all its contents,
                // rebuilds the dropdown, and invokes its change listener so the Local list matches
                // the new selection. Creating sets the label first, then creates the profile and
                // appends it to the dropdown without a rebuild.
                Actions.Find<Button>("Local/SaveProfileButton").onClick.AddListener(() =>
                {
                    string ProfileName = SaveProfileInput.text.Trim();
                    if (ProfileName.Length < 1)
                        return;
                    if (ProfileName == "Main Directory")
                        return;
                    ModManager.MLS.LogFatal(ProfileName);

                    if (SaveProfileButtonText.text == "Delete Profile")
                    {
                        Directory.Delete(Path.Combine(ModManager.DIR_Profiles.FullName, ProfileName), true);
                        LMM_UI.Instance.UpdateProfileSelection(ProfileSelectionDropdown, true);
                        ProfileSelectionDropdown.onValueChanged.Invoke(ProfileSelectionDropdown.value);
                        return;
                    }

                    SaveProfileButtonText.text = "Delete Profile";
                    LMM_ModHandler.CreateProfile(ProfileName);
                    ProfileSelectionDropdown.AddOptions([ProfileName]);
                });
                // Repoints every targetAssembly entry at the chosen profile's BepInEx preloader,
                // then asks LMM_ModHandler for a quick reload. The profile comes from the caption
                // text, using the same prefixes as the dropdown listener.
                Actions.Find<Button>("Local/LoadProfile").onClick.AddListener(() =>
                {
                    for (int i = 0; i < ModManager.DoorstopSettings.Count; i++)
                    {
                        string cSetting = ModManager.DoorstopSettings[i];
                        if (!cSetting.StartsWith("targetAssembly="))
                            continue;
                        ModManager.DoorstopSettings[i] = ProfileDropdownText.text == "Main Directory" ? @"targetAssembly=BepInEx\core\BepInEx.Preloader.dll" : ProfileDropdownText.text.StartsWith(@"ALT: ") ? "targetAssembly=" + BepInEx.Paths.BepInExAssemblyDirectory + @"\BepInEx.Preloader.dll" : ProfileDropdownText.text.StartsWith(@"TEMP: ") ? @"targetAssembly=.\LethalModManager\TempProfiles\" + ProfileDropdownText.text[6..] + @"\BepInEx\core\BepInEx.Preloader.dll" : @"targetAssembly=.\LethalModManager\Profiles\" + ProfileDropdownText.text + @"\BepInEx\core\BepInEx.Preloader.dll";
                    }

                    LMM_ModHandler.QuickReload();
                });
                #endregion
                #region ListThunderstore
                Actions.Find<Button>("Thunderstore/ReverseSort").onClick.AddListener(CB_Reverse);
                ModManager.MLS.LogWarning("FFFFFFFFFFFFFFFFF");
                Actions.Find<Dropdown>("Thunderstore/SortDropdown").ClearOptions();
                // These labels must match the case strings in ResortData exactly. A label with no
                // match sorts as Last Updated.
                Actions.Find<Dropdown>("Thunderstore/SortDropdown").AddOptions(["Last Updated", "Last Released", "Most Downloads", "Most Dependents", "Most Likes", "Most Dependencies", "Most Versions", "Latest Size"]);
                Actions.Find<Dropdown>("Thunderstore/SortDropdown").onValueChanged.AddListener(CB_CSV);
                Actions.Find<Dropdown>("Thunderstore/CountDropdown").ClearOptions();
                // CB_CPV parses the number in front of the suffix, so any entry must keep the N
                // Results form.
                Actions.Find<Dropdown>("Thunderstore/CountDropdown").AddOptions(["12 Results", "18 Results", "24 Results", "36 Results", "48 Results", "72 Results", "96 Results"]);
                Actions.Find<Dropdown>("Thunderstore/CountDropdown").onValueChanged.AddListener(CB_CPV);
                ModManager.MLS.LogWarning("FFFFFFFFFFFFFFFFF");

                Actions.Find<Dropdown>("Thunderstore/CountDropdown").value = 0;
                Actions.Find<Button>("Thunderstore/SearchButton").onClick.AddListener(CB_CS);
                ModManager.MLS.LogWarning("FFFFFFFFFFFFFFFFF");
                Actions.Find<Button>("Thunderstore/FirstPage").onClick.AddListener(CB_FP);
                Actions.Find<Button>("Thunderstore/DoubleBackPage").onClick.AddListener(CB_DBP);
                Actions.Find<Button>("Thunderstore/BackPage").onClick.AddListener(CB_BP);
                Actions.Find<InputField>("Thunderstore/InputPage").onEndEdit.AddListener(CB_CIP);
                Actions.Find<Button>("Thunderstore/NextPage").onClick.AddListener(CB_NP);
                Actions.Find<Button>("Thunderstore/DoubleNextPage").onClick.AddListener(CB_DNP);
                Actions.Find<Button>("Thunderstore/LastPage").onClick.AddListener(CB_LP);
                #endregion
                #region Host
                // Tags that make the automatic setting mark a mod Required.
                string[] AutoRequired = ["Equipment", "Items", "Monsters", "Moons", "Furniture", "Modpacks"];
                // AllSetting is the state the next press applies: 0 Optional, 1 Preferred, -1
                // Required, 2 automatic by tags. It starts at 1 to match the label set below.
                int AllSetting = 1;
                Actions.Find<Text>("Host/SetAllPriority/Text").text = "Set All Preferred";
                Actions.Find<Button>("Host/SetAllPriority").onClick.AddListener(() =>
                {
                    for (int i = 0; i < LMM_UI.LP_Host.childCount; i++)
                    {
                        LMM_ModSlot ModSlot = LMM_UI.LP_Host.GetChild(i).GetComponent<LMM_ModSlot>();

                        if (ModSlot == null)
                            continue;

                        switch (AllSetting)
                        {
                            case 0:
                                ModSlot.SetState(ModSlotState.Optional);
                                break;
                            case 1:
                                ModSlot.SetState(ModSlotState.Preferred);
                                break;
                            case -1:
                                ModSlot.SetState(ModSlotState.Required);
                                break;
                            default:
                                // In the automatic case, Translations mods become Optional. Mods
                                // with any AutoRequired tag, or tagged both Server-side and
                                // Client-side, become Required, and the rest become Preferred. A
                                // slot whose mod lookup returns null is skipped by continue, which
                                // also skips its border update.
                                var Mod = ModSlot.ModInfo.GetMod();
                                if (Mod == null)
                                    continue;

                                if (Mod.Tags.Contains("Translations"))
                                {
                                    ModSlot.SetState(ModSlotState.Optional);
                                    break;
                                }

                                if (Mod.Tags.FirstOrDefault(x => AutoRequired.Contains(x)) != null || (Mod.Tags.Contains("Server-side") && Mod.Tags.Contains("Client-side")))
                                    ModSlot.SetState(ModSlotState.Required);
                                else
                                    ModSlot.SetState(ModSlotState.Preferred);
                                break;

                        }
                        ModSlot.UpdateBorderByState();
                    }
                    // Steps through the cycle 1, 2, -1, 0: (1 + 2) % 4 - 1 = 2, (2 + 2) % 4 - 1 =
                    // -1, (-1 + 2) % 4 - 1 = 0, and (0 + 2) % 4 - 1 = 1. The label then names what
                    // the next press will do.
                    AllSetting = ((AllSetting + 2) % 4) - 1;
                    Actions.Find<Text>("Host/SetAllPriority/Text").text = AllSetting == 0 ? "Set All Optional" : AllSetting == 1 ? "Set All Preferred" : AllSetting == -1 ? "Set All Required" : "Set All Mods Auto";
                });
                // Synchronously uploads the host's mod list and compressed configs to the legacy
                // profile endpoint at the configured Thunderstore URL. On success it starts
                // hosting with the returned key.
                Actions.Find<Button>("Host/OpenLobby").onClick.AddListener(() =>
                {
                    ModManager.MLS.LogFatal("Attempting to open lobby via mod sync.");
                    using (var web = new WebClient())
                    {
                        Dictionary<string, int> ModList = [];
                        for (int i = 0; i < LMM_UI.LP_Host.childCount; i++)
                        {
                            LMM_ModSlot ModSlot = LMM_UI.LP_Host.GetChild(i).GetComponent<LMM_ModSlot>();
                            // Each mod maps its full version string to 0 for Optional, 1 for
                            // Preferred, and -1 for any other state.
                            ModList.Add(ModSlot.ModInfo.Full_Version, ModSlot.State == ModSlotState.Optional ? 0 : ModSlot.State == ModSlotState.Preferred ? 1 : -1);
                        }
                        Dictionary<string, object> Data = new Dictionary<string, object>
                        {
                            { "Mods", ModList },
                            { "Configs", LMM_ModHandler.CompressConfigs() }
                        };

                        // The body is a fixed header line followed by the Base64 of the
                        // ASCII-encoded JSON.
                        string UploadBody = "#lethalmodmanager\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(Data)));

                        web.Headers.Add("Content-Type", "application/octet-stream");
                        string ret;
                        // A failed upload shows "Failed" just as an answer without a key does.
                        try { ret = web.UploadString($"{ModManager.ThunderstoreURL.Value}/api/experimental/legacyprofile/create/", UploadBody); }
                        catch (WebException Ex) { ModManager.MLS.LogError(Ex.Message); FailedOpenLobby = Time.time + 1f; return; }
                        var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(ret);
                        ModManager.MLS.LogWarning(ret);
                        if (!json.TryGetValue("key", out var key))
                        {
                            FailedOpenLobby = Time.time + 1f;
                            return;
                        }

                        // The canvas is hidden once a key came back. The key and mod count are
                        // stored before ConfirmHostButton so the hosting flow can read them.
                        LMM_Canvas.gameObject.SetActive(false);
                        ModManager.ModSyncKey = key.ToString();
                        ModManager.ModSyncCount = ModList.Count;
                        ModManager.MLS.LogWarning(ModManager.ModSyncKey);
                        ModManager.OpeningLobby = true;

                        FindObjectOfType<MenuManager>().ConfirmHostButton();

                    }
                });
                #endregion
                #region JoinLobby
                // Marks every lobby mod slot Preferred, so Install/Launch downloads each of them.
                Actions.Find<Button>("LobbyMods/ApplyAll").onClick.AddListener(() =>
                {
                    for (int i = 0; i < LMM_UI.LP_LobbyMods.childCount; i++)
                        LMM_UI.LP_LobbyMods.GetChild(i).GetComponent<LMM_ModSlot>()?.SetState(ModSlotState.Preferred);
                });
                Actions.Find<Text>("LobbyMods/Download/Text").text = "Install/Launch";
                // Creates a temp profile named after the lobby id and downloads the Preferred and
                // Forced lobby mods into it. It then writes the lobby's config files, points the
                // preloader at that profile, and reloads into the lobby.
                Actions.Find<Button>("LobbyMods/Download").onClick.AddListener(() =>
                {
                    LMM_ModHandler.CreateProfile(ModManager.JoiningLobbyId.ToString(), true);

                    for (int i = 0; i < LMM_UI.LP_LobbyMods.childCount; i++)
                    {
                        LMM_ModSlot ModSlot = LMM_UI.LP_LobbyMods.GetChild(i).GetComponent<LMM_ModSlot>();
                        if (ModSlot != null && (ModSlot.State == ModSlotState.Preferred || ModSlot.State == ModSlotState.Forced))
                            ModSlot.ModInfo.Download(false, ModManager.JoiningLobbyId.ToString(), true, true);
                    }
                    string TempProfilePath = Path.Combine(ModManager.DIR_TempProfiles.FullName, ModManager.JoiningLobbyId.ToString());
                    // Full BepInEx path of the temp profile with exactly one trailing separator,
                    // so the prefix test below can't match a sibling folder whose name merely
                    // starts the same way.
                    string ConfigRoot = Path.GetFullPath(Path.Combine(TempProfilePath, "BepInEx")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    // ConfigsToDownload is a run of entries. Each is a line of LMM$ followed by a
                    // path relative to BepInEx, then the file's text up to the next such line. For
                    // LMM$config/a.cfg\nx=1\nLMM$config/b.cfg\ny=2, a.cfg gets x=1 and b.cfg gets
                    // y=2. The newline before the next marker is dropped, and the last entry runs
                    // to the end.
                    Match NewFile = Regex.Match(LMM_UI.ConfigsToDownload, @"LMM\$.+\n");
                    while (NewFile.Success)
                    {
                        ModManager.MLS.LogWarning(NewFile.Index);
                        // [4..^1] strips the LMM$ marker and the trailing newline, and both slash
                        // kinds become the platform separator.
                        string FilePath = Path.Combine(TempProfilePath, "BepInEx", NewFile.Value[4..^1].Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
                        // The content start is taken before NextMatch replaces NewFile. The next
                        // match then marks where the content ends.
                        int cursor = NewFile.Index + NewFile.Length;
                        NewFile = NewFile.NextMatch();
                        // Entries whose resolved path falls outside the profile's BepInEx folder,
                        // such as through .. segments, are skipped without writing.
                        if (!Path.GetFullPath(FilePath).StartsWith(ConfigRoot, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Creates any missing parent folders. Create does nothing for a folder
                        // that already exists.
                        new DirectoryInfo(FilePath).Parent.Create();
                        File.WriteAllText(FilePath, LMM_UI.ConfigsToDownload[cursor..(NewFile.Success ? NewFile.Index - 1 : LMM_UI.ConfigsToDownload.Length)]);
                    }

                    for (int i = 0; i < ModManager.DoorstopSettings.Count; i++)
                    {
                        string cSetting = ModManager.DoorstopSettings[i];
                        if (!cSetting.StartsWith("targetAssembly="))
                            continue;
                        // Same rewrite as Load Profile, fixed to this lobby's temp profile.
                        ModManager.DoorstopSettings[i] = $@"targetAssembly=.\LethalModManager\TempProfiles\{ModManager.JoiningLobbyId}\BepInEx\core\BepInEx.Preloader.dll";
                    }

                    LMM_ModHandler.QuickReload(ModManager.JoiningLobbyId);
                });
                #endregion
                #endregion
                #region ListSetup
                ListPanel = LMM_Canvas.Find("Menu/ListPanel");
                LP_Local = ListPanel.Find("Local");

                // Each other list is a copy of Local under the same ListPanel, so all lists share
                // its layout. The name given is what LoadMenu looks up.
                LP_Thunderstore = UnityEngine.Object.Instantiate(LP_Local, ListPanel, false);
                LP_Thunderstore.name = "Thunderstore";
                LP_Downloads = UnityEngine.Object.Instantiate(LP_Local, ListPanel, false);
                LP_Downloads.name = "Downloads";

                LP_Host = UnityEngine.Object.Instantiate(LP_Local, ListPanel, false);
                LP_Host.name = "Host";
                LP_Config = UnityEngine.Object.Instantiate(LP_Local, ListPanel, false);
                LP_Config.name = "Config";

                LP_LobbyMods = UnityEngine.Object.Instantiate(LP_Local, ListPanel, false);
                LP_LobbyMods.name = "LobbyMods";
                LP_LobbyConfigs = UnityEngine.Object.Instantiate(LP_Local, ListPanel, false);
                LP_LobbyConfigs.name = "LobbyConfigs";

                // Mods installed in the running profile. Each key with the manifest version
                // appended forms the dependency strings used below.
                LMM_ModHandler.UserMods = LMM_ModHandler.GetMods();

                Dictionary<string, ModInfo> Mods = [];
                // Scans the stored archives and keeps only the highest version for each Full_Name.
                // Names that don't parse as a ModInfo are skipped.
                foreach (var FilePath in Directory.EnumerateFiles(Path.Combine(".", "LethalModManager", "ModStorage"), "*.zip"))
                {
                    if (!ModInfo.TryParse(Path.GetFileNameWithoutExtension(FilePath), out ModInfo RetMod))
                        continue;

                    string FullName = RetMod.Full_Name;
                    if (Mods.ContainsKey(FullName))
                    {
                        if (Mods[FullName].Version < RetMod.Version)
                            Mods[FullName] = RetMod;
                        continue;
                    }

                    Mods.TryAdd(FullName, RetMod);
                }

                foreach (var Entry in Mods)
                    AddModToUI(Entry.Value.Full_Version, LP_Downloads);

                // Every installed mod appears under Local. Those flagged UserEnabled also appear
                // under Host, starting as Preferred.
                foreach (var Mod in LMM_ModHandler.UserMods)
                {
                    AddModToUI($"{Mod.Key}-{Mod.Value.Version}", LP_Local, Mod.Value);
                    if (!Mod.Value.UserEnabled)
                        continue;
                    Instance.AddModToUI($"{Mod.Key}-{Mod.Value.Version}", LP_Host, Mod.Value, ModSlotState.Preferred);
                }
                UpdateUI = true;
                SwitchedPanel = true;
                #endregion

                // Sorts by the first sort option and fills the first Thunderstore page, then hides
                // the canvas so it stays closed until LoadMenu opens it.
                ResortData(0);
                // The canvas is kept across scene loads, with its Tint child switched on.
                UnityEngine.Object.DontDestroyOnLoad(LMM_Canvas);
                LMM_Canvas.gameObject.SetActive(false);
                LMM_Canvas.Find("Tint").gameObject.SetActive(true);

                ModManager.MLS.LogWarning("Scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " | Loaded LMM_UI.");
            }
            catch (Exception e)
            {
                // BreakUI makes Update return at once, so the failure is reported a single time.
                BreakUI = true;
                ModManager.MLS.LogError("[LMM]: Unexpected error, disabling to prevent error spam.");
                ModManager.MLS.LogError(e);
            }
        }
    }
}
