/*
 * Drives one mod's entry in the manager UI. Awake looks up the child widgets by name and wires the
 * button and dropdown handlers. UpdateModSlot fills those widgets from the listing and version
 * that ModInfo resolves to, rebuilds the version list and starts a logo download coroutine on
 * LMM_UI.Instance. Clicks either cycle the slot's selection state or, for installed mods, rename
 * or delete the mod's folders on disk, and UpdateBorderByState recolors after each change. Update
 * polls the handler's download tables every frame to show progress and final size. Awake must have
 * run before UpdateModSlot, because the widget fields are null until then.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using static UnityEngine.UI.Button;

namespace LethalModManager
{
    /// <summary>
    /// Every widget lookup is relative to the transform of the GameObject this component sits on.
    /// </summary>
    class LMM_ModSlot : MonoBehaviour
    {
        /// <summary>
        /// Identity of the mod: creator, name and an optional version. The version dropdown
        /// rewrites Version, and GetMod and GetVersion resolve against it.
        /// </summary>
        public ModInfo ModInfo;

        /// <summary>
        /// Null when the mod is not installed locally. When set, UserEnabled drives the colors and
        /// the toggle handler, and DirectoryPath is the folder the toggle and delete handlers work
        /// from.
        /// </summary>
        public ModManifestV1 ModManifest;

        /// <summary>
        /// Enabled and Disabled slots open the options panel on click, Optional and Preferred swap
        /// on click, and Forced ignores clicks.
        /// </summary>
        public ModSlotState State;

        /// <summary>
        /// Updates the existing ModInfo in place, so anything holding the same instance sees the
        /// change; a new one is created only on the first call.
        /// </summary>
        public void SetModInfo(string ModCreator, string ModName, Version ModVersion = null)
        {
            if (ModInfo != null) ModInfo.SetInfo(ModCreator, ModName, ModVersion);
            else ModInfo = new(ModCreator, ModName, ModVersion);
        }
        public void SetModInfo(string ModVersionString)
        {
            if (ModInfo != null) ModInfo.SetInfo(ModVersionString);
            else
            {
                // A copy, so the slot never changes the instance that ModInfo.Parse shares.
                ModInfo Parsed = ModInfo.Parse(ModVersionString);
                ModInfo = Parsed.WithVersion(Parsed.Version);
            }
        }

        /// <summary>
        /// The running logo coroutine. It is kept so UpdateModSlot can stop it on LMM_UI.Instance,
        /// where it was started, before starting another.
        /// </summary>
        public IEnumerator ImageEnumerator;

        public Button Button;
        public Image Border;

        public Image Panel;
        public RawImage Logo;
        public Text Label;
        public Text Desc;

        public Button Website;

        /// <summary>
        /// Owned by this slot: it is destroyed when a newer logo replaces it and in OnDestroy.
        /// </summary>
        Texture2D DownloadedTexture;

        public Transform Data;
        public Text Creator;
        public Text Downloads;
        public Text Dependents;
        public Text Likes;
        public Text Dependencies;

        public Text Size;
        public Text TinyDesc;

        public Transform Options;
        public Image OptionsFrame;
        public Button ProfileDownload;
        public Dropdown ProfileDropdown;
        public Button ModToggle;
        public Button ModDelete;

        public Dropdown VersionDropdown;


        /// <summary>
        /// Child names must match exactly. Data and Options are used without null checks, so a slot
        /// lacking either child throws here.
        /// </summary>
        private void Awake()
        {
            Button = transform.Find<Button>(null);
            Border = transform.Find<Image>(null);

            Panel = transform.Find<Image>("Panel");
            Logo = transform.Find<RawImage>("Logo");
            Label = transform.Find<Text>("ModText");
            Desc = transform.Find<Text>("Description");

            Website = transform.Find<Button>("Website");

            Data = transform.Find("Data");
            Creator = Data.Find<Text>("CTEXT");
            Downloads= Data.Find<Text>("DTEXT");
            Dependents = Data.Find<Text>("DPTTEXT");
            Likes = Data.Find<Text>("LTEXT");
            Dependencies = Data.Find<Text>("DPCTEXT");

            Size = transform.Find<Text>("ModSize");
            TinyDesc = transform.Find<Text>("TinyDesc");

            Options = transform.Find("Options");
            OptionsFrame = Options.Find<Image>(null);
            ProfileDownload = Options.Find<Button>("ProfileDownload");
            ProfileDropdown = Options.Find<Dropdown>("ProfileDropdown");
            ModToggle = Options.Find<Button>("ModToggle");
            ModDelete = Options.Find<Button>("ModDelete");
            VersionDropdown = Options.Find<Dropdown>("VersionDropdown");



            // Sets the starting colors before any handler runs; with no manifest yet, the panel
            // stays white.
            UpdateBorderByState();

            // The link is built at click time, so it follows the version selected then. A version
            // segment is appended only when GetVersion resolves and the SpecificModVersionLink
            // setting is on.
            Website.onClick.AddListener(() => Application.OpenURL(
            "https://thunderstore.io/c/lethal-company/p/" + ModInfo.Creator + "/" + ModInfo.Name + "/"
                + (ModInfo.GetVersion() != null && ModManager.SpecificModVersionLink.Value ? $"v/{ModInfo.Version}/" : "" ))
            );

            // Rebuilds the same merged, newest-first list as UpdateModSlot, then finds the version
            // by the option's text suffix rather than by index. For example, "Installed Version:
            // 1.2.0" ends with ": 1.2.0". With no match, Version becomes null.
            VersionDropdown.onValueChanged.AddListener(VersionId =>
            {
                ModListing ModListing = ModInfo.GetMod();
                if (ModListing == null) return;

                ModListing LocalMod = LMM_ModHandler.LocalMods.TryGetValue(ModListing.Full_Name, out ModListing value) ? value : null;
                List<VersionListing> LocalModVersions = LocalMod?.Versions;

                // ToList copies the listing's versions, so adding local ones leaves the listing
                // intact. Without a listing, the local list itself is used.
                List<VersionListing> VersionsList = ModListing?.Versions?.ToList() ?? LocalModVersions;
                if (LocalModVersions != null) for (int i = 0; i < LocalModVersions.Count; i++)
                        if (VersionsList.FirstOrDefault(x => x.Version == LocalModVersions[i].Version) == null)
                            VersionsList.Add(LocalModVersions[i]);
                // y is compared to x, so the highest version comes first.
                VersionsList?.Sort((x, y) => y.Version.CompareTo(x.Version));

                ModInfo.Version = VersionsList.FirstOrDefault(x => VersionDropdown.options[VersionId].text.EndsWith($": {x.Version}"))?.Version;

                UpdateModSlot(ShowOptions: true);
            });
            // The profile options are copied once, here, from the profile selector in the Local
            // actions panel.
            ProfileDropdown.AddOptions(LMM_UI.Actions.Find<Dropdown>("Local/ProfileSelectionDropdown").options);
            // When the chosen profile's label equals the currently selected profile's label, the
            // mod and its filtered dependencies are added to the local list right away. The
            // download then runs on a worker thread.
            ProfileDownload.onClick.AddListener(() =>
            {
                if (ProfileDropdown.transform.Find<Text>("Text")?.text == LMM_UI.Actions?.Find<Text>("Local/ProfileSelectionDropdown/Text")?.text)
                {
                    LMM_UI.Instance.AddModToUI(ModInfo.Full_Version, LMM_UI.LP_Local);
                    VersionListing ModVersion = ModInfo.GetVersion();
                    // BepInExPack and the manager itself are never added as separate local
                    // entries.
                    foreach (KeyValuePair<ModInfo, int> Dependency in ModVersion.FilteredDependencies.Where(x => x.Key.Full_Name != "BepInEx-BepInExPack" && x.Key.Full_Name != "veldaro-LethalModManager"))
                        LMM_UI.Instance.AddModToUI(Dependency.Key.Full_Version, LMM_UI.LP_Local);
                }
                Task.Run(() =>
                {
                    // The button is queued into LMM_UI's disable and enable collections rather
                    // than having its interactable flag set from the worker thread.
                    LMM_UI.DisableInteracts.Add(ProfileDownload);
                    ModInfo.Download(true, ProfileDropdown.options[ProfileDropdown.value].text);
                    LMM_UI.EnableInteracts.Add(ProfileDownload);
                });
            });
            // The options panel opens only for installed states. Forced slots ignore the click.
            Button.onClick.AddListener(() =>
            {
                if (State is ModSlotState.Enabled || State is ModSlotState.Disabled) Options.gameObject.SetActive(!Options.gameObject.activeSelf);
                else if (State is not ModSlotState.Forced)
                {
                    // Optional becomes Preferred and Preferred becomes Optional. Any other state
                    // reaching here becomes Forced.
                    SetState(State is ModSlotState.Optional ? ModSlotState.Preferred : State is ModSlotState.Preferred ? ModSlotState.Optional : ModSlotState.Forced);
                    UpdateBorderByState();
                }
            });

            // Value is the state before the click. Disabling renames every file to add ".old".
            // Enabling renames only "*.old" files and drops their last four characters, so
            // "Mod.dll.old" becomes "Mod.dll". A file that fails to move is logged and skipped.
            ModToggle.onClick.AddListener(() =>
            {
                bool Value = ModManifest.UserEnabled;
                ModToggle.interactable = false;

                // The manifest directory is the mod folder under plugins. Its name is used to find
                // the matching subfolders of BepInEx's plugins, patchers and core.
                DirectoryInfo SelectedMod = new(ModManifest.DirectoryPath);
                // Parent.Parent climbs two levels, so a manifest at X/plugins/A-B checks
                // X/plugins/A-B, X/patchers/A-B and X/core/A-B.
                if (Directory.Exists(Path.Combine(SelectedMod.Parent.Parent.FullName, "plugins", SelectedMod.Name)))
                    foreach (string DLL in Directory.GetFiles(Path.Combine(SelectedMod.Parent.Parent.FullName, "plugins", SelectedMod.Name), Value ? "*" : "*.old", SearchOption.AllDirectories))
                        try { File.Move(DLL, Value ? DLL + ".old" : DLL[..^4]); } catch (Exception ex) { ModManager.MLS.LogWarning(ex.Message); }
                if (Directory.Exists(Path.Combine(SelectedMod.Parent.Parent.FullName, "patchers", SelectedMod.Name)))
                    foreach (string DLL in Directory.GetFiles(Path.Combine(SelectedMod.Parent.Parent.FullName, "patchers", SelectedMod.Name), Value ? "*" : "*.old", SearchOption.AllDirectories))
                        try { File.Move(DLL, Value ? DLL + ".old" : DLL[..^4]); } catch (Exception ex) { ModManager.MLS.LogWarning(ex.Message); }
                if (Directory.Exists(Path.Combine(SelectedMod.Parent.Parent.FullName, "core", SelectedMod.Name)))
                    foreach (string DLL in Directory.GetFiles(Path.Combine(SelectedMod.Parent.Parent.FullName, "core", SelectedMod.Name), Value ? "*" : "*.old", SearchOption.AllDirectories))
                        try { File.Move(DLL, Value ? DLL + ".old" : DLL[..^4]); } catch (Exception ex) { ModManager.MLS.LogWarning(ex.Message); }

                // The button text names what the next click does; UserEnabled is flipped only after
                // this.
                ModToggle.transform.Find<Text>(null).text = Value ? "Enable Mod" : "Disable Mod";
                // The button is re-enabled only after every rename has been attempted.
                ModToggle.interactable = true;

                ModManifest.UserEnabled = !Value;
                UpdateBorderByState();
            });
            // State is set directly, bypassing SetState's lock, and both buttons are disabled for
            // good. Each folder is deleted recursively. If that throws, every file gets
            // ".lmm-delete" appended and the folder is moved into DELETE under the game root with
            // a random hex name, for example 255 becomes "FF".
            ModDelete.onClick.AddListener(() =>
            {
                State = ModSlotState.Disabled;

                ModToggle.interactable = false;
                ModDelete.interactable = false;

                DirectoryInfo SelectedMod = new(ModManifest.DirectoryPath);
                string PluginDirectory = Path.Combine(SelectedMod.Parent.Parent.FullName, "plugins", SelectedMod.Name);
                string PatcherDirectory = Path.Combine(SelectedMod.Parent.Parent.FullName, "patchers", SelectedMod.Name);
                string CoreDirectory = Path.Combine(SelectedMod.Parent.Parent.FullName, "core", SelectedMod.Name);
                // Unlike the three derived folders, the manifest folder is not checked for
                // existence first.
                try { Directory.Delete(ModManifest.DirectoryPath, true); }
                catch (Exception) {
                    foreach (var DLL in Directory.GetFiles(ModManifest.DirectoryPath, "*", SearchOption.AllDirectories))
                        File.Move(DLL, DLL + ".lmm-delete");
                    Directory.Move(ModManifest.DirectoryPath, Path.Combine(Paths.GameRootPath, "DELETE", UnityEngine.Random.Range(0, 10000000).ToString("X")));
                }
                try { if (Directory.Exists(PluginDirectory)) Directory.Delete(PluginDirectory, true); }
                catch (Exception) {
                    if (Directory.Exists(PluginDirectory))
                    {
                        foreach (var DLL in Directory.GetFiles(PluginDirectory, "*", SearchOption.AllDirectories))
                            File.Move(DLL, DLL + ".lmm-delete");
                        Directory.Move(PluginDirectory, Path.Combine(Paths.GameRootPath, "DELETE", UnityEngine.Random.Range(0, 10000000).ToString("X")));
                    }
                }
                try { if (Directory.Exists(PatcherDirectory)) Directory.Delete(PatcherDirectory, true); }
                catch (Exception) { 
                    if (Directory.Exists(PatcherDirectory))
                    {
                        foreach (var DLL in Directory.GetFiles(PatcherDirectory, "*", SearchOption.AllDirectories))
                            File.Move(DLL, DLL + ".lmm-delete");
                        Directory.Move(PatcherDirectory, Path.Combine(Paths.GameRootPath, "DELETE", UnityEngine.Random.Range(0, 10000000).ToString("X")));
                    }
                }
                try { if (Directory.Exists(CoreDirectory)) Directory.Delete(CoreDirectory, true); }
                catch (Exception) {
                    if (Directory.Exists(CoreDirectory))
                    {
                        foreach (var DLL in Directory.GetFiles(CoreDirectory, "*", SearchOption.AllDirectories))
                            File.Move(DLL, DLL + ".lmm-delete");
                        Directory.Move(CoreDirectory, Path.Combine(Paths.GameRootPath, "DELETE", UnityEngine.Random.Range(0, 10000000).ToString("X")));
                    }
                }

                // Marking the manifest as not enabled switches the slot to the inactive border and
                // black panel.
                ModManifest.UserEnabled = false;
                UpdateBorderByState();
            });
        }
        /// <summary>
        /// Once a slot is Forced, Enabled or Disabled, its state is locked and this call does
        /// nothing. Otherwise the options panel is hidden before the state changes.
        /// </summary>
        public void SetState(ModSlotState NewState)
        {
            if (State is ModSlotState.Forced or ModSlotState.Enabled || State is ModSlotState.Disabled) return;
            Options.gameObject.SetActive(false);
            State = NewState;
            UpdateBorderByState();
        }
        /// <summary>
        /// Colors the slot by priority. A manifest with UserEnabled false wins and gives the
        /// secondary border and a black panel. Otherwise Optional and Forced are white, Preferred
        /// and Enabled use the primary border, and anything else uses the secondary one. A null
        /// manifest does not count as disabled.
        /// </summary>
        public void UpdateBorderByState()
        {
            OptionsFrame.color = Border.color = ModManifest?.UserEnabled == false ? LMM_Colors.Secondary_Border
                : State is ModSlotState.Optional or ModSlotState.Forced ? Color.white
                : State is ModSlotState.Preferred or ModSlotState.Enabled ? LMM_Colors.Primary_Border
                : LMM_Colors.Secondary_Border;
            Panel.color = ModManifest?.UserEnabled == false ? Color.black: Color.white;
        }

        /// <summary>
        /// Runs when the slot is destroyed and also releases any logo request still held.
        /// </summary>
        public void OnDestroy()
        {
            // Removing a slot marks the whole UI for a rebuild, and releases its logo and request.
            LMM_UI.UpdateUI = true;
            if (DownloadedTexture != null) Destroy(DownloadedTexture);
            LogoRequest?.Dispose();
        }

        /// <summary>
        /// Lays every descendant of Data, inactive ones too, in a single row. Text items get their
        /// preferred width and a height of 24, with 2 units between items. For widths 40 and 60,
        /// the positions are 0 and 42, and the next item starts at 104.
        /// </summary>
        public void UpdateDataLayout()
        {
            if (Data == null) return;
            Vector2 CurrentPosition = Vector2.zero;
            foreach (RectTransform RT in Data.GetComponentsInChildren<RectTransform>(true))
            {
                // Skips the transform that Data.Find<RectTransform>(null) returns.
                if (RT == Data.Find<RectTransform>(null)) continue;

                RT.anchoredPosition = CurrentPosition;
                Text TextData = RT.GetComponent<Text>();
                if (TextData != null) RT.sizeDelta = new(TextData.preferredWidth, 24);

                CurrentPosition += new Vector2(RT.rect.width + 2, 0);
            }
        }

        /// <summary>
        /// Clears the old logo and aborts any earlier request, then tries up to
        /// RetryLogoLoadingTimes attempts. A setting of 0 makes no attempt. When every attempt
        /// fails, the logo stays empty.
        /// </summary>
        public IEnumerator DownloadImage(string MediaUrl)
        {
            if (Logo.texture != null) Destroy(Logo.texture);
            Logo.texture = null;

            LogoRequest?.Abort();
            LogoRequest?.Dispose();
            LogoRequest = UnityWebRequestTexture.GetTexture(MediaUrl);

            for (int i = 0; i < ModManager.RetryLogoLoadingTimes.Value; i++)
            {
                // Logo.Equals(null) uses Unity's overloaded equality, so it is true once the slot
                // has been destroyed during a yield.
                if (Logo.Equals(null)) yield break;
                yield return LogoRequest.SendWebRequest();
                if (Logo.Equals(null)) yield break;
                if (LogoRequest.result is UnityWebRequest.Result.ConnectionError or UnityWebRequest.Result.ProtocolError)
                {
                    // A UnityWebRequest can be sent only once, so each retry needs a fresh
                    // request.
                    LogoRequest.Dispose();
                    LogoRequest = UnityWebRequestTexture.GetTexture(MediaUrl);
                }
                else
                {
                    if (DownloadedTexture != null) Destroy(DownloadedTexture);
                    DownloadedTexture = DownloadHandlerTexture.GetContent(LogoRequest);
                    if (Logo.Equals(null)) yield break;
                    Logo.texture = DownloadedTexture;
                    yield break;
                }
            }
            yield break;
        }

        UnityWebRequest LogoRequest;

        /// <summary>
        /// A null SetActive leaves the object's active state alone. ShowOptions defaults to false,
        /// so the options panel closes unless true or null is passed.
        /// </summary>
        public void UpdateModSlot(bool? SetActive = null, bool? ShowOptions = false)
        {
            if (ImageEnumerator != null) LMM_UI.Instance.StopCoroutine(ImageEnumerator);
            ImageEnumerator = null;

            if (SetActive != null) gameObject.SetActive((bool)SetActive);
            if (ShowOptions != null) Options.gameObject.SetActive((bool)ShowOptions);

            ModListing ModListing = ModInfo.GetMod();
            VersionListing ModVersion = ModInfo.GetVersion(ModListing);

            // Underscores become spaces: "More_Suits" at 1.4.0 shows "More Suits v1.4.0".
            Label.text = ModInfo.Name.Replace('_', ' ') + (ModInfo.Version != null ? $" v{ModInfo.Version}" : "");
            Desc.text = ModVersion?.Desc ?? "";

            Website.gameObject.SetActive(ModVersion != null || !ModManager.HideLinkIfMissingVersion.Value);

            Creator.text = ModInfo.Creator ?? "-";
            // A setting chooses per-version or whole-mod downloads. N0 adds thousands separators,
            // and "-" stands for missing data.
            Downloads.text = ModManager.SpecificModVersionDownloads.Value ? ModVersion?.Downloads.ToString("N0") ?? "-" : ModListing?.Downloads.ToString("N0") ?? "-";
            // The object cast lets one null test pick between the version and the listing.
            // ModpackVersionCheck then picks which dependents count is shown.
            Dependents.text = (ModManager.SpecificModVersionDependents.Value ? (object)ModVersion : ModListing) != null
                ? (ModManager.ModpackVersionCheck.Value switch
                {
                    DependentVersionChecks.All => ModManager.SpecificModVersionDependents.Value ? ModVersion.Dependents : ModListing.Dependents,
                    DependentVersionChecks.Latest => ModManager.SpecificModVersionDependents.Value ? ModVersion.CurrentDependents : ModListing.CurrentDependents,
                    _ => ModManager.SpecificModVersionDependents.Value ? ModVersion.OnceDependents : ModListing.OnceDependents,
                }).ToString("N0")
                : "-";
            Likes.text = ModListing?.Likes.ToString("N0") ?? "-";
            // Counts either the flattened FilteredDependencies or only the direct Dependencies.
            Dependencies.text = ((ModManager.CountFlattenedDependencies.Value ? ModVersion?.FilteredDependencies?.Count : ModVersion?.Dependencies?.Count))?.ToString("N0") ?? "-";

            UpdateDataLayout();

            // Above 999,999 the size shows in MB and above 999 in KB, rounded half to even:
            // 2,500,000 gives "2MB" and 1,500 gives "2KB".
            Size.text = ModVersion != null ? $"{Math.Round((decimal)(ModVersion.Size > 999999 ? ModVersion.Size / 1000000f : ModVersion.Size > 999 ? ModVersion.Size / 1000f : ModVersion.Size))}{(ModVersion.Size > 999999 ? "MB": ModVersion.Size > 999 ? "KB" : "B") }" : "";

            // A default date shows "-" instead of a relative time.
            TinyDesc.text = ModListing != null
                ? $"Tags: {ModListing.Tags?.Join(null, ", ") ?? "-"} | Updated: {(ModListing.Updated == default ? "-" : LMM_Utils.HowLongAgo(ModListing.Updated))} | Created: {(ModListing.Created == default ? "-" : LMM_Utils.HowLongAgo(ModListing.Created))}"
                : "";


            // Toggle and delete work only when the installed manifest's version equals the version
            // shown.
            ModDelete.interactable = ModToggle.interactable = ModManifest != null && ModManifest.Version == ModVersion?.Version;


            List<VersionListing> VersionsList = ModListing?.Versions?.ToList();

            ModListing LocalMod = LMM_ModHandler.LocalMods.TryGetValue(ModInfo.Full_Name, out ModListing value) ? value : null;
            List<VersionListing> LocalModVersions = LocalMod?.Versions;

            // With no online listing, the local versions form the list by themselves.
            VersionsList ??= LocalModVersions;

            // Add Local versions that don't exist in the full list
            if (LocalModVersions != null) for (int i = 0; i < LocalModVersions.Count; i++)
                    if (VersionsList.FirstOrDefault(x => x.Version == LocalModVersions[i].Version) == null)
                        VersionsList.Add(LocalModVersions[i]);

            VersionsList?.Sort((x, y) => y.Version.CompareTo(x.Version));


            VersionDropdown.ClearOptions();
            // Options appear only when an online listing exists. The prefix is "Installed " or
            // "Inactive " from a matching user mod's UserEnabled. Failing that, it is "Downloaded
            // " if a zip for that version is in ModStorage, and otherwise empty.
            if (VersionsList != null && ModListing != null) VersionDropdown.AddOptions(VersionsList.Select(x => $"{((LMM_ModHandler.UserMods.FirstOrDefault(y => $"{y.Key}-{y.Value.Version}" == x.Full_Version).Value?.UserEnabled) switch { true => "Installed ", false => "Inactive ", _ => File.Exists(Path.Combine(".", "LethalModManager", "ModStorage", $"{x.Full_Version}.zip")) ? "Downloaded " : "" })}Version: {x.Version}").ToList());
            // SetValueWithoutNotify keeps the dropdown handler from firing and calling
            // UpdateModSlot again.
            if (VersionsList != null && ModVersion != null) VersionDropdown.SetValueWithoutNotify(VersionsList.IndexOf(ModVersion));

            // Without a resolved version, the icon URL is built from Full_Version.
            LMM_UI.Instance.StartCoroutine(ImageEnumerator = DownloadImage(ModVersion?.Icon ?? $"https://gcdn.thunderstore.io/live/repository/icons/{ModInfo.Full_Version}.png"));
        }

        /// <summary>
        /// Runs every frame unless LMM_UI.BreakUI is set. A finished download shows the final size.
        /// A queued one shows received over total, each scaled on its own, so 1,200,000 of
        /// 3,000,000 gives "1MB/3MB".
        /// </summary>
        public void Update()
        {
            if (LMM_UI.BreakUI) return;

            if (LMM_ModHandler.FinishedDownloads.Contains(ModInfo.Full_Version))
            {
                VersionListing ModVersion = ModInfo.GetVersion();
                Size.text = ModVersion != null ? $"{Math.Round((decimal)(ModVersion.Size > 999999 ? ModVersion.Size / 1000000f : ModVersion.Size > 999 ? ModVersion.Size / 1000f : ModVersion.Size))}{(ModVersion.Size > 999999 ? "MB" : ModVersion.Size > 999 ? "KB" : "B")}" : "";

                // Removing the marker makes the final-size update happen once, for whichever slot
                // with this version sees it first.
                LMM_ModHandler.FinishedDownloads.Remove(ModInfo.Full_Version);
            }
            else if (LMM_ModHandler.QueuedDownloads.ContainsKey(ModInfo.Full_Version))
            {
                DownloadProgressChangedEventArgs ProgressChanged = LMM_ModHandler.QueuedDownloads[ModInfo.Full_Version];
                Size.text = $"{Math.Round((decimal)(ProgressChanged.BytesReceived > 999999 ? ProgressChanged.BytesReceived / 1000000f : ProgressChanged.BytesReceived > 999 ? ProgressChanged.BytesReceived / 1000f : ProgressChanged.BytesReceived))}{(ProgressChanged.BytesReceived > 999999 ? "MB" : ProgressChanged.BytesReceived > 999 ? "KB" : "B")}" +
                    $"/{Math.Round((decimal)(ProgressChanged.TotalBytesToReceive > 999999 ? ProgressChanged.TotalBytesToReceive / 1000000f : ProgressChanged.TotalBytesToReceive > 999 ? ProgressChanged.TotalBytesToReceive / 1000f : ProgressChanged.TotalBytesToReceive))}{(ProgressChanged.TotalBytesToReceive > 999999 ? "MB" : ProgressChanged.TotalBytesToReceive > 999 ? "KB" : "B")}";
            }
        }
    }
}
