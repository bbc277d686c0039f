/*
 * Downloads mod archives, unpacks them into profile folders, keeps an in-memory catalogue of
 * remote packages with dependency statistics, lists installed mods and bundles config files into
 * one text. A download goes from DownloadMod to a zip in mod storage or cache, then through
 * DownloadModAction, which updates the shared tracking lists and hands the zip to
 * ExtractModToProfile. UpdateThunderstoreData fetches the package list to a JSON file on a
 * background task, then SetThunderstoreData parses it into ThunderstoreData, computes dependents
 * with GetFilteredDependencies and flags the UI to refresh. All state is held in static fields
 * shared by these methods and the UI, and the DownloadingData flag keeps a parse from running
 * while the file is being rewritten. A Harmony postfix adds a menu button that opens the mod menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
#pragma warning disable CS0649, CS0169, CS0618

namespace LethalModManager;



internal static class LMM_ModHandler
{
    /// <summary>
    /// CreateDirectory returns the existing folder when it is already there, so this only
    /// guarantees the plugin folder exists when the type is first used.
    /// </summary>
    public static DirectoryInfo AllModsFolder = Directory.CreateDirectory(Paths.PluginPath);
    /// <summary>
    /// Keyed by Full_Version and holding the latest progress event of each running download; the
    /// entry is removed when the download finishes or fails.
    /// </summary>
    public static Dictionary<string, DownloadProgressChangedEventArgs> QueuedDownloads = [];
    /// <summary>
    /// ExtractingMods holds a Full_Version only while its archive is being unpacked.
    /// FinishedDownloads gains every version passed to DownloadModAction, including zips that were
    /// already on disk. DownloadedMods gains the zip path before a network download starts and
    /// keeps it even if the download fails.
    /// </summary>
    public static List<string> ExtractingMods = [];
    public static List<string> FinishedDownloads = [];
    public static List<string> DownloadedMods = [];

    /// <summary>
    /// Top-level archive folders matched in lowercase against these names are routed into the
    /// BepInEx folder of the same name; CreateProfile makes these three folders.
    /// </summary>
    public static readonly List<string> ManagedPaths = ["core", "patchers", "plugins"];

    public static Dictionary<VersionListing, Dictionary<ModInfo, (int Depth, string Location)>> ProfileModExtractions = [];

    // -----------------------------------------------
    public static void ExtractModToProfile(ModInfo ModToExtract, string ModPath, string ProfileDestination, bool IgnoreConfigs = false)
    {
        // Each zip entry is routed by its leading path segments. For mod "Author-Name", entry
        // "plugins/a.dll" goes to BepInEx/plugins/Author-Name/a.dll, a root file "a.dll" goes to
        // the mod's own plugin folder, and "assets/b.bin" goes to
        // BepInEx/plugins/Author-Name/assets/b.bin. For the BepInEx pack,
        // "BepInExPack/BepInEx/core/x.dll" loses "BepInExPack" (destination becomes the profile
        // root), then "BepInEx", then "core", ending in BepInEx/core/x.dll with no per-mod
        // subfolder.
        string ModName = ModToExtract.Full_Name;
        string ProfilePlugins = Path.Combine(ProfileDestination, "BepInEx", "plugins");
        // Created before the empty-file check, so the mod's plugin folder exists even when nothing
        // is extracted.
        DirectoryInfo ModDirectory = Directory.CreateDirectory(Path.Combine(ProfilePlugins, ModName));
        // Exact name match; only this package gets the BepInExPack stripping and loses the per-mod
        // subfolder under managed folders.
        bool BepInEx = ModName == "BepInEx-BepInExPack";
        var ModFile = new FileInfo(ModPath);
        // An empty file is not a valid zip, so it is treated as having nothing to extract.
        if (ModFile.Length == 0) return;
        using ZipArchive ModZip = ZipFile.OpenRead(ModPath); // Opens the entire file as a zip file.
        foreach (ZipArchiveEntry ZipEntry in ModZip.Entries)
        {
            string RealFullName = ZipEntry.FullName;
            string RealDestination = ModDirectory.FullName;
            // Archives may use either separator. A folder entry such as "plugins/" splits into
            // ["plugins", ""], and that trailing empty segment is what marks it as a folder below.
            string[] ZipPath = Regex.Split(RealFullName, @"[/\\]");
            // The single & evaluates both sides; the strip only happens when the mod is the
            // BepInEx pack.
            if ((ZipPath.FirstOrDefault() == "BepInExPack") & BepInEx)
            {
                ZipPath = ZipPath.Skip(1).ToArray(); // Puts the ZipName in the root directory (where LethalCompanu.exe is being held)
                RealDestination = ProfileDestination;
                // The bare "BepInExPack/" folder entry is left with no segments and produces
                // nothing.
                if (ZipPath.Length == 0) { continue; }
            }
            // Case-insensitive, so "bepinex/plugins/x.dll" re-enters the normal routing relative
            // to the profile's BepInEx folder.
            if (ZipPath.FirstOrDefault()?.ToLower() == "bepinex")
            {
                ZipPath = ZipPath.Skip(1).ToArray(); // path goes BepInEx -> plugins -> ModPath
                RealDestination = Path.Combine(ProfileDestination, "BepInEx");
                if (ZipPath.Length == 0) { continue; }
            }
            // Taken from the last segment, which the front-stripping below does not change unless
            // nothing is left.
            bool IsFolder = Utility.IsNullOrWhiteSpace(ZipPath.LastOrDefault());
            switch (ZipPath.FirstOrDefault())
            {
                // Managed folder: the segment is dropped and the entry lands in
                // BepInEx/<folder>/<ModName>, or directly in BepInEx/<folder> for the BepInEx
                // pack. The folder is created at once.
                case var first when first is not null && ManagedPaths.Contains(first.ToLower()):
                    ZipPath = ZipPath.Skip(1).ToArray();
                    RealDestination = Directory.CreateDirectory(Path.Combine(ProfileDestination, "BepInEx", first.ToLower(), BepInEx ? "" : ModName)).FullName;
                    break;
                // Configs from every mod share one BepInEx/config folder with no per-mod
                // subfolder, so files with the same name overwrite each other.
                case var first when first is not null && first.ToLower() == "config":
                    ZipPath = ZipPath.Skip(1).ToArray();
                    RealDestination = Directory.CreateDirectory(Path.Combine(ProfileDestination, "BepInEx", "config")).FullName;
                    break;
                default:
                    // Any other top-level folder is nested, lowercased, under the current
                    // destination; single-segment entries stay in the destination itself.
                    if (ZipPath.Length > 1)
                    {
                        string FirstFolder = Path.Combine(RealDestination, ZipPath.FirstOrDefault().ToLower());
                        // A first segment such as ".." would climb out of the profile, so such
                        // entries are dropped before any folder is created.
                        if (!IsInsideFolder(ProfileDestination, FirstFolder)) { continue; }
                        RealDestination = Directory.CreateDirectory(FirstFolder).FullName;
                        ZipPath = ZipPath.Skip(1).ToArray();
                    }
                    break;

            }
            // Entries that were only a routing folder, such as "plugins/" or "config/", have
            // nothing left to create.
            if (ZipPath.Length == 0) { continue; }
            if (IsFolder)
            {
                // The trailing empty segment only adds a final separator to the path.
                string FolderPath = Path.Combine(RealDestination, string.Join(Path.DirectorySeparatorChar, ZipPath));
                if (!IsInsideFolder(ProfileDestination, FolderPath)) { continue; }
                Directory.CreateDirectory(FolderPath);
                continue;
            }
            else
            {
                // All segments but the last form the subfolder: ["sub", "x.dll"] under destination
                // D gives D/sub and file D/sub/x.dll.
                string SubfolderPath = ZipPath.Length > 1 ? Path.Combine(RealDestination, string.Join(Path.DirectorySeparatorChar, ZipPath, 0, ZipPath.Length - 1)) : RealDestination;
                string FilePath = Path.Combine(SubfolderPath, ZipPath.Last());
                if (!IsInsideFolder(ProfileDestination, FilePath))
                {
                    ModManager.MLS.LogWarning("Skipped archive entry " + RealFullName + " as it points outside the profile folder.");
                    continue;
                }
                // The destination itself was already created on the routing path, so only deeper
                // subfolders need creating here.
                if (SubfolderPath != RealDestination)
                {
                    Directory.CreateDirectory(SubfolderPath);
                }
                try
                {
                    // The extension test is case-sensitive, so only lowercase ".cfg" files are
                    // kept out when configs are ignored.
                    if (IgnoreConfigs && Path.GetExtension(FilePath) == ".cfg")
                    {
                        continue;
                    }
                    // An existing file that cannot be deleted, for example because it is in use,
                    // is renamed with a ".lmm-delete" suffix so the new copy can take its name. If
                    // a renamed copy already exists, the move is skipped and ExtractToFile tries
                    // to overwrite.
                    if (File.Exists(FilePath))
                    {
                        try { File.Delete(FilePath); }
                        catch (Exception ex)
                        {
                            if (!File.Exists(FilePath + ".lmm-delete"))
                                File.Move(FilePath, FilePath + ".lmm-delete");
                        }
                    }
                    ZipEntry.ExtractToFile(FilePath, true); // Note:that ExtractToFile() overwrites the target file if it already exists.
                } catch(Exception Ex)
                {
                    ModManager.MLS.LogFatal("File " + FilePath + " did not extract properly.");
                    ModManager.MLS.LogWarning(Ex);
                    ModManager.MLS.LogFatal($"End of error message.");
                }
            }
        }
    }
    /// <summary>
    /// Both paths go through GetFullPath, so ".." segments are resolved before comparing. The base
    /// gets a trailing separator, so base "C:\P" does not match "C:\P2\x". The second test accepts
    /// the base folder itself, and both tests ignore case.
    /// </summary>
    private static bool IsInsideFolder(string BaseFolder, string TargetPath)
    {
        string BasePath = Path.GetFullPath(BaseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string FullTarget = Path.GetFullPath(TargetPath);
        return FullTarget.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase)
            || (FullTarget.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).Equals(BasePath, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// "Main Directory" maps to ./BepInEx; any other name maps to
    /// ./LethalModManager/Profiles/&lt;name&gt;/BepInEx, or TempProfiles when TempProfile is set.
    /// An existing folder returns at once, so only a new profile gets the subfolders and the two
    /// base downloads. Each download blocks until it finishes.
    /// </summary>
    public static void CreateProfile(string ProfileName, bool TempProfile = false)
    {
        string Directory = ProfileName == "Main Directory" ? Path.Combine(".", "BepInEx") : Path.Combine(".", "LethalModManager", TempProfile ? "TempProfiles" : "Profiles", ProfileName, "BepInEx");
        if (System.IO.Directory.Exists(Directory)) return;
        DirectoryInfo ModManagerDirectory = System.IO.Directory.CreateDirectory(Directory);
        ModManagerDirectory.CreateSubdirectory("cache");
        ModManagerDirectory.CreateSubdirectory("config");
        ModManagerDirectory.CreateSubdirectory("core");
        ModManagerDirectory.CreateSubdirectory("patchers");
        ModManagerDirectory.CreateSubdirectory("plugins");
        DownloadMod(ModInfo.BepInEx, ProfileName, TempProfile);
        DownloadMod(ModInfo.LethalModManager, ProfileName, TempProfile);
    }
    /// <summary>
    /// Called once a zip is on disk. A null ProfileDirectory means the archive is only stored;
    /// otherwise the version is listed in ExtractingMods for the length of the extraction, and the
    /// finally removes it even when extraction throws.
    /// </summary>
    public static void DownloadModAction(ModInfo ModToDownload, string ModPath, string? ProfileDirectory = null, bool IgnoreConfigs = false, Dictionary<ModInfo, int>? ExtractionOrder = null)
    {
        string FullVersion = ModToDownload.Full_Version;
        if (ProfileDirectory is not null) ExtractingMods.Add(FullVersion);
        QueuedDownloads.Remove(FullVersion);
        FinishedDownloads.Add(FullVersion);
        if (ProfileDirectory is null) return;
        try { ExtractModToProfile(ModToDownload, ModPath, ProfileDirectory, IgnoreConfigs); }
        finally { ExtractingMods.Remove(FullVersion); }
    }

    /// <summary>
    /// Profile null only stores the zip; "Main Directory" targets the game folder; a "TEMP: "
    /// prefix or SaveToTempProfile targets the temporary profiles. Every exception is logged here
    /// and never reaches the caller.
    /// </summary>
    public static void DownloadMod(ModInfo ModToDownload, string? Profile = null, bool SaveToTempProfile = false, bool SaveToModCache = false, bool IgnoreConfigs = false, Dictionary<ModInfo, int>? ExtractionOrder = null)
    {
        try
        {
            string FullVersion = ModToDownload.Full_Version;
            string ModPath = Path.Combine((SaveToModCache ? ModManager.DIR_ModCache : ModManager.DIR_ModStorage).FullName, FullVersion + ".zip");
            // Example: Profile "TEMP: Test" drops its six-character prefix and resolves to
            // <TempProfiles>/Test.
            string? ProfileDirectory = Profile == null ? null : (Profile == "Main Directory" ? ModManager.DIR_LethalCompany.FullName : Path.Combine((SaveToTempProfile || Profile.StartsWith("TEMP: ") ? ModManager.DIR_TempProfiles : ModManager.DIR_Profiles).FullName, Profile.StartsWith("TEMP: ") ? Profile[6..] : Profile));
            // A zip already in the chosen folder is reused without any content check; only the
            // zero-length case is caught later, during extraction.
            if (File.Exists(ModPath)) // If the file already exists.
            {
                DownloadModAction(ModToDownload, ModPath, ProfileDirectory, IgnoreConfigs);
                return;
            }
            using WebClient client = new();
            DownloadedMods.Add(ModPath);

            // Progress events arrive on other threads, possibly late: none is queued once the
            // download has ended, and a failed one leaves no entry behind.
            bool Ended = false;
            client.DownloadProgressChanged += (_, Progress) => { lock (QueuedDownloads) if (!Ended) QueuedDownloads[FullVersion] = Progress; };
            // Wait blocks the calling thread until the download completes. On failure the partial
            // file is deleted and the exception is rethrown to the outer catch, which logs its
            // message.
            try { client.DownloadFileTaskAsync(ModToDownload.DownloadURL, ModPath).Wait(); }
            catch (Exception)
            {
                lock (QueuedDownloads) { Ended = true; QueuedDownloads.Remove(FullVersion); }
                File.Delete(ModPath);
                throw;
            }
            // Setting the flag under the lock before DownloadModAction removes the queue entry
            // keeps a late progress event from adding it back.
            lock (QueuedDownloads) Ended = true;
            DownloadModAction(ModToDownload, ModPath, ProfileDirectory, IgnoreConfigs);
        } catch(Exception Ex)
        {
            ModManager.MLS.LogFatal("Couldn't download or extract a mod properly.");
            ModManager.MLS.LogError(Ex.Message);
        }
    }

    /// <summary>
    /// Only sets two UI fields; the reload and the lobby attempt happen wherever LMM_UI reads them.
    /// </summary>
    public static void QuickReload(ulong? LobbyId = null) {
        LMM_UI.AttemptQuickLobby = LobbyId;
        LMM_UI.AttemptQuickReload = true;
    }

    /// <summary>
    /// True when the cached API file is missing, empty, or older than UpdateTime minutes: with 60
    /// and a file written at 10:00, an update is due from 11:00 on. The File.Exists test comes
    /// first, so the later reads are not reached for a missing file.
    /// </summary>
    public static bool IsTimeToUpdate() { return !File.Exists(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json")) || File.GetLastWriteTime(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json")).AddMinutes(ModManager.UpdateTime.Value) <= DateTime.Now || File.ReadAllBytes(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json")).Length == 0; }

    /// <summary>
    /// Returns all direct and indirect dependencies of a version, keyed by package name, with the
    /// highest required version and the shortest depth (direct = 0). The result is memoised on
    /// ModVersion.FilteredDependencies, and each call returns a fresh dictionary, so callers may
    /// clear it.
    /// </summary>
    public static Dictionary<string, (ModInfo Mod, int Depth)>? GetFilteredDependencies(VersionListing ModVersion) {
        Dictionary<string, (ModInfo Mod, int Depth)>? Dependencies = ModVersion.FilteredDependencies?.ToDictionary(x => x.Key.Full_Name, x => (x.Key, x.Value));
        if (Dependencies is not null) return Dependencies;

        Dependencies = [];
        // Setting an empty memo before recursing means a dependency cycle returns this empty map
        // instead of recursing forever.
        ModVersion.FilteredDependencies = [];

        foreach (ModInfo Dependency in ModVersion.Dependencies) {
            // Dependencies missing from the catalogue, or whose version GetVersion cannot resolve,
            // are left out of the result.
            if (!ThunderstoreData.TryGetValue(Dependency.Full_Name, out ModListing OtherMod)) { continue; }
            VersionListing? OtherVersion = Dependency.GetVersion(OtherMod);
            if (OtherVersion is null) { continue; }
            if (Dependencies.TryGetValue(Dependency.Full_Name, out var result))
            {
                // When a mod is required twice, the higher required version wins, with its own
                // dependencies. A direct dependency has depth 0.
                Dependencies[Dependency.Full_Name] = (Dependency.Version > result.Mod.Version ? Dependency : result.Mod, 0);
                // When the entry already present is at least as new, its own dependencies were
                // merged by the recursion that added it, so recursing again is skipped.
                if (Dependency.Version <= result.Mod.Version) { continue; }
            }
            else Dependencies.Add(Dependency.Full_Name, (Dependency, 0));
            // Example: A needs B, and B needs C 2.0, so C enters A's map at depth 1. If A also
            // needs C 1.0 directly, C stays at 2.0 with depth 0.
            Dictionary<string, (ModInfo Mod, int Depth)>? Deps = GetFilteredDependencies(OtherVersion);

            foreach (KeyValuePair<string, (ModInfo Mod, int Depth)> Result in Deps)
            {
                if (Dependencies.TryGetValue(Result.Key, out var PreExist))
                {
                    // Merging keeps the newer version and the smaller depth, one level deeper than
                    // in the child's map.
                    Dependencies[Result.Key] = (Result.Value.Mod.Version > PreExist.Mod.Version ? Result.Value.Mod : PreExist.Mod, Math.Min(PreExist.Depth, Result.Value.Depth + 1));
                    continue;
                }
                Dependencies.Add(Result.Key, (Result.Value.Mod, Result.Value.Depth + 1));
            }

            Deps.Clear();
            Deps.TrimExcess();
            Deps = null;
        }

        // The memo is keyed by ModInfo and stores only depths; the dictionary keyed by name is
        // returned to this caller.
        ModVersion.FilteredDependencies = Dependencies.ToDictionary(x => x.Value.Mod, x => x.Value.Depth);

        return Dependencies;
    }

    /// <summary>
    /// Expects a top-level JSON array of packages. The first Read moves onto the array start, and
    /// each loop Read positions on the next package object for Deserialize.
    /// </summary>
    public static void SetThunderstoreData(StreamReader RawDataStream) 
    {
        using var reader = new JsonTextReader(RawDataStream);
        var serializer = new JsonSerializer();
        serializer.Converters.Add(new ModInfoConverter());

        // The serializer is built first, but nothing is parsed while a download is rewriting the
        // file. UpdateThunderstoreData clears the flag before its own parse, so that call gets
        // through.
        if (DownloadingData) return;

        ModManager.MLS.LogError("Starting JSON parsing.");
        try
        {

            reader.Read();
            try {
                while (reader.Read())
                {
                    var Mod = serializer.Deserialize<ModListing>(reader);
                    // A package that is already known is updated in place, so existing ModListing
                    // references stay valid. Versions not seen before are added, newest first.
                    if (ThunderstoreData.TryGetValue(Mod.Full_Name, out var ToDate))
                    {
                        ToDate.Updated = Mod.Updated;
                        ToDate.Likes = Mod.Likes;
                        ToDate.Pinned = Mod.Pinned;
                        ToDate.Deprecated = Mod.Deprecated;
                        ToDate.NSFW = Mod.NSFW;
                        ToDate.Tags = Mod.Tags; // I just learned the hard way that Newtonsoft JSON DOESN'T AUTO DEFINE EVERYTHING...
                        // Total downloads are recomputed from the incoming version list only.
                        int TotalDownloads = 0;
                        foreach (VersionListing ModVersion in Mod.Versions)
                        {
                            TotalDownloads += ModVersion.Downloads;
                            // Versions are matched by Full_Version; known ones only get their
                            // counters refreshed and keep their parsed Version and owner.
                            VersionListing? CurrentVersion = ToDate.Versions.FirstOrDefault(x => x.Full_Version == ModVersion.Full_Version);
                            if (CurrentVersion is not null)
                            {
                                CurrentVersion.Downloads = ModVersion.Downloads;
                                CurrentVersion.Active = ModVersion.Active;
                                continue;
                            }
                            ModVersion.Mod = ToDate;
                            // The version comes from the last '-' segment: "Author-Name-1.2.3"
                            // gives 1.2.3. A malformed value throws and is handled as a damaged
                            // file.
                            ModVersion.Version = Version.Parse(ModVersion.Full_Version.Split('-').Last());
                            ToDate.Versions.Add(ModVersion);
                        }
                        // Newest first, so index 0 is the current version; the dependents pass
                        // below relies on that.
                        ToDate.Versions.Sort((x, y) => y.Version.CompareTo(x.Version));
                        ToDate.Downloads = TotalDownloads;
                        Mod = null;
                        continue;
                    }
                    Mod.Downloads = Mod.Versions.Sum(x => x.Downloads);
                    foreach (VersionListing ModVersion in Mod.Versions)
                    {
                        ModVersion.Mod = Mod;
                        ModVersion.Version = Version.Parse(ModVersion.Full_Version.Split('-').Last());
                    }
                    ThunderstoreData.Add(Mod.Full_Name, Mod);
                }
            } catch (Exception E) when (reader.TokenType == JsonToken.EndArray)
            {
                // Reading past the array's last package ends here; any other error is a damaged
                // file and goes on to the handling below.
                ModManager.MLS.LogFatal("Hopefully the controlled error. (Leaving this for debugging purposes.)");
            }
            reader.Close();
        }
        catch (Exception Ex) 
        {
            ModManager.MLS.LogError("[LMM]: Error detected while extracting ThunderstoreAPI data file.");
            ModManager.MLS.LogError(Ex);
            CorruptedTimes++;
            ModManager.MLS.LogError($"ThunderstoreAPI.json corrupted, automatically downloading a new request.");
            if (CorruptedTimes < FixCorruptionMaxAttempts) UpdateThunderstoreData();
            else ModManager.MLS.LogFatal($"API data corrupted {CorruptedTimes} times, cancelling.");
            return;
        }

        ModManager.MLS.LogError("Finished JSON parsing.");
        // Reset only after a complete parse.
        CorruptedTimes = 0;
        ModManager.MLS.LogFatal("Started applying stuff?");
        // Counters are zeroed before counting so repeated loads do not add up.
        foreach (ModListing Listing in ThunderstoreData.Values)
        {
            Listing.Dependents = Listing.OnceDependents = Listing.CurrentDependents = 0;
            foreach (VersionListing ListingVersion in Listing.Versions) ListingVersion.Dependents = ListingVersion.OnceDependents = ListingVersion.CurrentDependents = 0;
        }
        // Dependents counts every version that declares the package, CurrentDependents only the
        // newest versions, OnceDependents each depending package once. Example: P 2.0 and P 1.0
        // both need Q, so Q gets Dependents +2, CurrentDependents +1, OnceDependents +1.
        foreach (KeyValuePair<string, ModListing> Entry in ThunderstoreData) { 
            List<ModListing> ModsTracking = [];
            List<VersionListing> VersionsTracking = [];
            List<VersionListing> ModVersions = Entry.Value.Versions;
            for (int i = 0; i < ModVersions.Count; i++)
            {
                VersionListing ModVersion = ModVersions[i];
                // Called to fill the memo on every version; the returned copy is not needed here
                // and is cleared.
                Dictionary<string, (ModInfo Mod, int Depth)>? Dependencies = GetFilteredDependencies(ModVersion);
                Dependencies.Clear();
                Dependencies.TrimExcess();
                Dependencies = null;
                foreach (ModInfo ModDependency in ModVersion.Dependencies)
                {
                    if (!ThunderstoreData.TryGetValue(ModDependency.Full_Name, out var OtherMod)) { continue; }
                    OtherMod.Dependents++;
                    if (i == 0) OtherMod.CurrentDependents++;
                    if (!ModsTracking.Contains(OtherMod)) ModsTracking.Add(OtherMod);
                    Version? DependencyVersion = ModDependency.Version;
                    // The version must match exactly; when it does not, only the package-level
                    // counters are raised.
                    VersionListing? OtherVersion = OtherMod.Versions.FirstOrDefault(x => x.Version == DependencyVersion);
                    if (OtherVersion is null) { continue; }
                    OtherVersion.Dependents++;
                    if (i == 0) OtherVersion.CurrentDependents++;
                    if (!VersionsTracking.Contains(OtherVersion)) VersionsTracking.Add(OtherVersion);
                }
            }
            foreach (ModListing Mod in ModsTracking) Mod.OnceDependents++;
            foreach (VersionListing Version in VersionsTracking) Version.OnceDependents++;
            ModsTracking.Clear();
            ModsTracking.TrimExcess();
            ModsTracking = null;
            VersionsTracking.Clear();
            VersionsTracking.TrimExcess();
            VersionsTracking = null;
        }
        ModManager.MLS.LogFatal("Done applying stuff?");
        // Deprecated and NSFW packages are left out of search; TS_SearchChoice is a separate list
        // holding the same listings.
        TS_Search = [.. ThunderstoreData.Select(x => x.Value).Where(x => !x.Deprecated && !x.NSFW)];
        TS_SearchChoice = [.. TS_Search];
        // The UI reads these flags to re-sort and redraw the mod slots.
        LMM_UI.ResortUI = true;
        LMM_UI.UpdateModSlots = true;
    }

    /// <summary>
    /// UpdateThunderstoreData only starts a background task and returns. It has already set
    /// DownloadingData, so the parse here returns without work, and the background task parses the
    /// new file once it is saved.
    /// </summary>
    public static void LoadThunderstoreData(bool UpdateData = false) 
    {
        if (UpdateData || IsTimeToUpdate()) UpdateThunderstoreData();
        if (!File.Exists(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json"))) return;
        using StreamReader ResultReader = new(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json"));
        SetThunderstoreData(ResultReader);
    }

    /// <summary>
    /// Runs at most one download at a time through the DownloadingData flag. The package list is
    /// fetched on the thread pool from the configured base URL, written to ThunderstoreAPI.json,
    /// then parsed. Errors are logged, and the finally clears the flag.
    /// </summary>
    public static void UpdateThunderstoreData()
    { 
        if (DownloadingData) 
        { 
            ModManager.MLS.LogError("CURRENTLY DOWNLOADING ALREADY."); 
            return;
        }
        DownloadingData = true;
        _ = Task.Run(async () =>
        {
            using HttpClient WebGetThunderstoreData = new();
            // The request starts here; a failure surfaces at the await inside the try.
            using var API = WebGetThunderstoreData.GetStreamAsync($"{ModManager.ThunderstoreURL.Value}/c/lethal-company/api/v1/package/");
            try
            {
                ModManager.MLS.LogWarning("1/3: STARTED DOWNLOADING THUNDERSTORE API DATA TO FILE.");
                await API;
                using Stream Result = API.Result;
                using FileStream ThunderstoreAPI = File.Create(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json"));
                await Result.CopyToAsync(ThunderstoreAPI);
                // The file and response are closed before the file is reopened for reading, so the
                // read does not meet an open write handle.
                await ThunderstoreAPI.DisposeAsync();
                await Result.DisposeAsync();
                API.Dispose();
                // Must be cleared before parsing, or SetThunderstoreData would return at its
                // DownloadingData check.
                DownloadingData = false;
                ModManager.MLS.LogWarning("2/3: DONE DOWNLOADING THUNDERSTORE API DATA TO FILE, SETTING DATA TO LMM.");
                using var ResultReader = new StreamReader(File.OpenRead(Path.Combine(".", "LethalModManager", "ThunderstoreAPI.json")));
                await Task.Run(() => SetThunderstoreData(ResultReader));
                ModManager.MLS.LogWarning("3/3: DONE SETTING THUNDERSTORE API DATA.");
            }
            catch (Exception Ex) { ModManager.MLS.LogError(Ex); }
            finally { DownloadingData = false; }
        });
    }

    /// <summary>
    /// With no custom path, loaded BepInEx plugins come first and also fill LocalMods. Then every
    /// folder in the plugin directory is scanned: manifest.json means enabled and manifest.json.old
    /// means disabled, while folders with neither are skipped. Finally, matching folders under the
    /// sibling patchers and core folders disable a mod when any "*.old" file is inside. Keys are
    /// package full names.
    /// </summary>
    public static Dictionary<string, ModManifestV1> GetMods(string? CustomPluginPath = null) 
    {
        Dictionary<string, ModManifestV1> Mods = [];
        if (CustomPluginPath is null)
            foreach (KeyValuePair<string, PluginInfo> PluginInfo in Chainloader.PluginInfos)
            {
                DirectoryInfo PluginDirectory = Directory.GetParent(PluginInfo.Value.Location);
                // Climbs to the direct child of the plugin folder: plugins/Author-Mod/sub/x.dll
                // stops at Author-Mod, while a DLL directly in plugins stops at the plugin folder
                // itself.
                for (; PluginDirectory.Parent.FullName != Paths.PluginPath && PluginDirectory.FullName != Paths.PluginPath; PluginDirectory = PluginDirectory.Parent) { }
                Version ModVersion = PluginInfo.Value.Metadata.Version;
                ModInfo DirModInfo = ModInfo.Parse(PluginDirectory.Name);
                // A version in the folder name overrides the plugin's metadata version.
                if (DirModInfo.Version != null) ModVersion = DirModInfo.Version;

                if (!LocalMods.TryGetValue(DirModInfo.Full_Name, out ModListing ModListing)) {
                    ModListing = new ModListing
                    {
                        Info = ModInfo.Parse(DirModInfo.Full_Name),
                        Versions = []
                    };
                }

                // Sums the sizes of all files under the mod folder.
                uint Size = 0U;
                    foreach (FileInfo PluginFile in PluginDirectory.GetFiles("*", SearchOption.AllDirectories))
                        Size += (uint)PluginFile.Length;

                // Reuses the listing for this version if one exists; a new one gets a file URI to
                // the folder's icon.png.
                VersionListing ModVersionListing = ModListing.Versions.FirstOrDefault(x => x.Version == ModVersion) ?? new VersionListing()
                {
                    Version = ModVersion, Active = true, Size = Size, Icon = $"file:///{PluginDirectory.FullName}\\icon.png"
                };
                if (!ModListing.Versions.Contains(ModVersionListing)) ModListing.Versions.Add(ModVersionListing);

                if (File.Exists(Path.Combine(PluginDirectory.FullName, "manifest.json")))
                {
                    var Manifest = JsonConvert.DeserializeObject<ModManifestV1>(File.ReadAllText(Path.Combine(PluginDirectory.FullName, "manifest.json")));
                    // A manifest that deserializes to null leaves this plugin out of the result
                    // and, for a newly built listing, out of LocalMods.
                    if (Manifest is null) continue;
                    ModVersionListing.Version = Manifest.Version;
                    ModVersionListing.Desc = Manifest?.Desc;
                    ModVersionListing.Dependencies = Manifest.Dependencies;
                    LocalMods.TryAdd(DirModInfo.Full_Name, ModListing);
                    Manifest.UserEnabled = true;
                    Manifest.DirectoryPath = PluginDirectory.FullName;
                    Mods.TryAdd(ModListing.Full_Name, Manifest);
                    continue;
                }
                LocalMods.TryAdd(DirModInfo.Full_Name, ModListing);
            }
        DirectoryInfo AltPluginsFolder = new(CustomPluginPath ?? Paths.PluginPath);
        ModManager.MLS.LogFatal(AltPluginsFolder.FullName);
        foreach (var PluginDirectory in AltPluginsFolder.GetDirectories())
        {
            bool Enabled = File.Exists(Path.Combine(PluginDirectory.FullName, "manifest.json"));
            string ManifestURI = Enabled ? (Path.Combine(PluginDirectory.FullName, "manifest.json")) : (Path.Combine(PluginDirectory.FullName, "manifest.json.old"));
            if (!File.Exists(ManifestURI)) { continue; }
            ModInfo DirModInfo = ModInfo.Parse(PluginDirectory.Name);
            // Mods already taken from the loaded plugins keep their entry.
            if (Mods.ContainsKey(DirModInfo.Full_Name)) { continue; }
            var Manifest = JsonConvert.DeserializeObject<ModManifestV1>(File.ReadAllText(ManifestURI));
            if (Manifest is null) continue;
            Manifest.UserEnabled = Enabled;
            Manifest.DirectoryPath = PluginDirectory.FullName;
            Mods.TryAdd(DirModInfo.Full_Name, Manifest);
        }
        // This portion handles patchers.
        foreach (string IsolatedPatch in Directory.GetDirectories(Path.Combine(AltPluginsFolder.Parent.FullName, "patchers")))
        {
            bool Enabled = Directory.GetFiles(IsolatedPatch, "*.old", SearchOption.AllDirectories).Length == 0;
            DirectoryInfo IsolatedPatchDirectory = new(IsolatedPatch);
            ModInfo DirModInfo = ModInfo.Parse(IsolatedPatchDirectory.Name);
            if (!Mods.TryGetValue(DirModInfo.Full_Name, out ModManifestV1 Manifest)) { continue; }
            // The &= keeps an already disabled mod disabled; folders with no matching mod are
            // ignored.
            Manifest.UserEnabled &= Enabled;
        }
        // This portion handles cores.
        foreach (string IsolatedCore in Directory.GetDirectories(Path.Combine(AltPluginsFolder.Parent.FullName, "core")))
        {
            bool Enabled = Directory.GetFiles(IsolatedCore, "*.old", SearchOption.AllDirectories).Length == 0;
            DirectoryInfo IsolatedCoreDirectory = new(IsolatedCore);
            ModInfo DirModInfo = ModInfo.Parse(IsolatedCoreDirectory.Name);
            if (!Mods.TryGetValue(DirModInfo.Full_Name, out ModManifestV1 Manifest)) { continue; }
            Manifest.UserEnabled &= Enabled;
        }
        return Mods;
    }

    /// <summary>
    /// Builds one text from every .cfg and .json file under the BepInEx root. Each entry starts
    /// with "LMM$&lt;relative path&gt;", followed by its content and a newline. Config files are
    /// trimmed to the lines that matter: blank lines, "##" metadata, type and range comments, and
    /// settings still at their defaults are dropped.
    /// </summary>
    public static string CompressConfigs() 
    { 
        string[] ConfigFiles = Directory.GetFiles(Paths.BepInExRootPath, "*.cfg", SearchOption.AllDirectories);
        string[] JsonFiles = Directory.GetFiles(Paths.BepInExRootPath, "*.json", SearchOption.AllDirectories);
        Dictionary<string, string> NewConfigFiles = [];
        foreach (string Config in ConfigFiles)
        {
            string[] Lines = File.ReadAllLines(Config);
            List<string> SkimmedLines = [];
            string FinalCompiledConfig = "";
            // Every line is read; the look-ahead below stops at the end of the file.
            for (int i = 0; i < Lines.Length; i++)
            {
                string CurrentLine = Lines[i];
                if (CurrentLine == "") { continue; }
                if (CurrentLine.StartsWith("#"))
                {
                    if (CurrentLine.StartsWith("## Plugin GUID:")) // Only put in plugins that are installed...
                    {
                        // FirstOrDefault on the plugin dictionary yields a default pair with a
                        // null Value when no loaded GUID matches, and then reading of this file
                        // stops at that line.
                        if (Chainloader.PluginInfos.FirstOrDefault(x => CurrentLine.Contains(x.Value.Metadata.GUID)).Value == null) { break; }
                        SkimmedLines.Add(CurrentLine);
                        continue;
                    }
                    if (CurrentLine.StartsWith("##")) { continue; }
                    if (CurrentLine.StartsWith("# Multiple")) { continue; }
                    if (CurrentLine.StartsWith("# Network type: HostOnly") || CurrentLine.StartsWith("# Network type: ClientOnly")) { continue; }
                    if (CurrentLine.StartsWith("# Setting type:")) { continue; }
                    if (CurrentLine.StartsWith("# Acceptable values:")) { continue; }
                    // A default value comment may be followed by one more comment line before its
                    // setting. A setting equal to its default is dropped with its comments.
                    int SkimSlide = (i + 1 < Lines.Length && Lines[i + 1].StartsWith("#") ? 2 : 1);
                    string[] SetToPropose = i + SkimSlide < Lines.Length ? Lines[i + SkimSlide].Split("=", 2) : [];
                    // Example: "# Default value: 5" followed by "Speed = 5" gives SkimSlide 1 and
                    // a split of ["Speed ", " 5"], so both lines are skipped. With a "#" line
                    // between them, the setting two lines down is compared instead.
                    if (SetToPropose.Length == 2 && CurrentLine.StartsWith("# Default value:") && CurrentLine["# Default value:".Length..].Trim() == SetToPropose[1].Trim())
                    {
                        i += SkimSlide;
                        continue;
                    }
                    // A default that differs from the setting loses its comment, but the setting
                    // line itself is kept; other "#" description lines fall through and are kept.
                    if (CurrentLine.StartsWith("# Default value:")) { continue; }
                }
                SkimmedLines.Add(CurrentLine);
            }
            for (int i = 0; i < SkimmedLines.Count; i++)
            {
                string CurrentLine = SkimmedLines[i];
                string NextLine = i + 1 < SkimmedLines.Count ? SkimmedLines[i + 1] : "";
                // A section header directly followed by another header has no settings and is
                // dropped.
                if (CurrentLine.StartsWith("[") && CurrentLine.EndsWith("]") && NextLine.StartsWith("[") && NextLine.EndsWith("]" )) { continue; }
                FinalCompiledConfig += SkimmedLines[i] + "\n";
            }
            // Files left with no "key=value" line are left out of the bundle.
            if (FinalCompiledConfig.Trim() == "" || !FinalCompiledConfig.Contains("=")) { continue; }
            string BepInExPath = Path.GetRelativePath(Paths.BepInExRootPath, Config);
            FinalCompiledConfig = "LMM$" + BepInExPath + "\n" + FinalCompiledConfig;
            NewConfigFiles.Add(BepInExPath, FinalCompiledConfig.Trim());
        }
        // Manifests are excluded. Other JSON is re-serialized without indentation, and a file that
        // fails to parse is added unchanged.
        foreach (string JsonRaw in JsonFiles.Where(x => Path.GetFileName(x) != "manifest.json" && Path.GetFileName(x) != "mm_v2_manifest.json"))
        {
            var OldJson = File.ReadAllText(JsonRaw);
            string BepInExPath = Path.GetRelativePath(Paths.BepInExRootPath, JsonRaw);
            try {
                OldJson = "LMM$" + BepInExPath + "\n" + JsonConvert.SerializeObject(JsonConvert.DeserializeObject(OldJson));
            } catch(Exception E)
            {
                ModManager.MLS.LogError("Failed to reformat JSON file. Appending original format instead.");
                OldJson = "LMM$" + BepInExPath + "\n" + OldJson;
            }
            NewConfigFiles.Add(BepInExPath, OldJson);
        }
        List<string> TrackConfigs = [];
        foreach (KeyValuePair<string, string> Config in NewConfigFiles) TrackConfigs.Add(Config.Value + "\n");
        return string.Join("", TrackConfigs);
    }

    public static bool HasInitializedThunderstoreAPI = false;

    /// <summary>
    /// Compared after CorruptedTimes is increased, so this value allows two re-downloads.
    /// </summary>
    public static int FixCorruptionMaxAttempts = 3;
    public static int CorruptedTimes = 0;
    // = -------- HARMONY PATCHES ---------- //

    public static bool DownloadingData = false;
    /// <summary>
    /// Postfix on the main menu's Start; the init scene is skipped. The Host button is cloned under
    /// the same parent, renamed, given the configured text and shifted vertically by 38.6 times the
    /// configured multiplier (1 puts it 38.6 units above).
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "Start")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void AddMods(MenuManager __instance)
    {
        if (__instance.isInitScene) return;

        var OriginalButton = __instance.menuButtons.transform.Find("HostButton").gameObject;
        var NewButton = UnityEngine.Object.Instantiate(OriginalButton, __instance.menuButtons.transform);
        var NewButtonComp = NewButton.GetComponent<Button>();
        NewButtonComp.name = "ModsButton";
        NewButtonComp.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = ModManager.ModsButtonText.Value;
        NewButtonComp.GetComponent<RectTransform>().anchoredPosition3D = OriginalButton.GetComponent<RectTransform>().anchoredPosition3D + new Vector3(0, 38.6f * ModManager.PositionalRelativityToHostButtonMultiplier.Value , 0);
        // Clears runtime listeners on the clone and adds one that opens the menu on its "Local"
        // page.
        NewButtonComp.onClick.RemoveAllListeners();
        NewButtonComp.onClick.AddListener(() => LMM_UI.LoadMenu("Local"));
    }

    /// <summary>
    /// Keyed by package full name. SetThunderstoreData updates listings in place on reload, so
    /// references held elsewhere stay current.
    /// </summary>
    public static Dictionary<string, ModListing> ThunderstoreData = [];
    public static Dictionary<string, ModListing> LocalMods = [];
    /// <summary>
    /// Rebuilt on each parse from the non-deprecated, non-NSFW listings.
    /// </summary>
    public static List<ModListing> TS_Search = [];
    public static List<ModListing> TS_SearchChoice = [];
    public static Dictionary<string, ModManifestV1> UserMods = [];
    public static int TS_Offset = 0;
    public static int TS_Count = 12;
    public static bool TS_Reversed = false;


}
