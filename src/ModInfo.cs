/*
 * Identifies a Thunderstore package by creator, name and optional version, and keeps the joined
 * "Creator-Name" and "Creator-Name-Version" strings current whenever a part is changed through its
 * setters. Strings are split on '-' from the right, and parsed results go into a shared static
 * cache keyed by the input string. The JSON converter reads and writes the type as one such
 * string. Lookups find the listing by Full_Name in LMM_ModHandler.ThunderstoreData, then the
 * version entry, and Download passes this mod and optionally its filtered dependencies to
 * LMM_ModHandler.DownloadMod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;

namespace LethalModManager;

internal class ModInfoConverter : JsonConverter<ModInfo>
{
    public override void WriteJson(JsonWriter writer, ModInfo value, JsonSerializer serializer)
    {
        // A versionless mod is written as "Creator-Name" and reads back the same way, because
        // Parse treats the last segment as a version only when Version.TryParse accepts it.
        writer.WriteValue(value.Full_Version ?? value.Full_Name);
    }

    public override ModInfo? ReadJson(JsonReader reader, Type objectType, ModInfo? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // The result comes from the shared cache, so every string read this way that is identical
        // yields the same instance.
        return ModInfo.Parse(reader.Value.ToString());
    }


    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return true; } }
}

[JsonConverter(typeof(ModInfoConverter))]
public class ModInfo
{
    /// <summary>
    /// Keyed by the exact string given to Parse; entries are only added, never removed here.
    /// </summary>
    public static Dictionary<string, ModInfo> CachedModInfos = new();

    private string _Creator;
    private string _Name;
    private Version _Version;
    public string Full_Name;
    public string Full_Version;

    public ModInfo(string ModCreator, string ModName, Version ModVersion = null)
    {
        _Creator = ModCreator;
        _Name = ModName;
        _Version = ModVersion;
        Full_Name = ModCreator + "-" + ModName;
        Full_Version = ModVersion != null ? $"{ModCreator}-{ModName}-{ModVersion}" : null;
    }

    #region Common ModInfos

    public static readonly ModInfo BepInEx_Offline = new("BepInEx", "BepInExPack", new("5.4.2100"));
    public static readonly ModInfo LethalModManager_Offline = new("veldaro", "LethalModManager", new(ModManager.ModVersion));

    public static ModInfo BepInEx { get { return BepInEx_Offline; } }
    public static ModInfo LethalModManager { get { return LethalModManager_Offline; } }
    #endregion

    public string Creator
    {
        get => _Creator;
        set
        {
            _Creator = value;
            Full_Name = value + "-" + _Name;
            Full_Version = _Version != null ? $"{Full_Name}-{Version}" : null;
        }
    }
    public string Name
    {
        get => _Name;
        set
        {
            _Name = value;
            Full_Name = _Creator + "-" + value;
            Full_Version = _Version != null ? $"{Full_Name}-{Version}" : null;
        }
    }
    public Version Version
    {
        get => _Version;
        set
        {
            _Version = value;
            Full_Version = value != null ? $"{_Creator}-{_Name}-{value}" : null;
        }
    }
    public Uri DownloadURL
    {
        // A null Version interpolates as empty, giving ".../Creator/Name//".
        get => new Uri($"{ModManager.ThunderstoreURL.Value}/package/download/{Creator}/{Name}/{Version}/");
    }

    public ModListing GetMod()
    {
        // Returns null when Full_Name has no entry.
        return LMM_ModHandler.ThunderstoreData.TryGetValue(Full_Name, out var Listing) ? Listing : null;
    }
    public VersionListing GetVersion(ModListing AltModClassData = null)
    {
        var Listing = AltModClassData ?? GetMod();
        // System.Version compares components by value, so "1.0" does not match "1.0.0" (Build is
        // -1 versus 0); returns null when the listing or the exact version is absent.
        return Listing?.Versions?.FirstOrDefault((x) => x.Version == Version);
    }
    public void Download(bool IncludeDependencies = true, string Profile = null, bool SaveToTempProfile = false, bool IgnoreConfigs = false)
    {
        if (IncludeDependencies)
        {
            var Version = GetVersion();
            // Precondition: GetVersion must find this exact version. Only dependency keys are
            // used; they are skipped by full name whatever their version, and the Where is first
            // enumerated by the foreach after this mod's own download.
            var Dependencies = Version.FilteredDependencies.Where(x => { return x.Key.Full_Name != "BepInEx-BepInExPack" && x.Key.Full_Name != "veldaro-LethalModManager"; });
            LMM_ModHandler.DownloadMod(this, Profile, SaveToTempProfile, IgnoreConfigs: IgnoreConfigs);
            foreach (var Dep in Dependencies) LMM_ModHandler.DownloadMod(Dep.Key, Profile, SaveToTempProfile, IgnoreConfigs: IgnoreConfigs);
        }
        else
        {
            LMM_ModHandler.DownloadMod(this, Profile, SaveToTempProfile, IgnoreConfigs: IgnoreConfigs);
        }
        ModManager.MLS.LogFatal("DONE DOWNLOADING.");
    }

    #region Setters
    /// <summary>
    /// _Creator is assigned first because the Name setter reads it to rebuild Full_Name; the
    /// Version setter then rebuilds Full_Version from both.
    /// </summary>
    public void SetInfo(string ModCreator, string ModName, Version ModVersion = null)
    {
        _Creator = ModCreator;
        Name = ModName;
        Version = ModVersion;
    }
    public void SetInfo(string ModVersionString)
    {
        // Copies the cached values rather than adopting the cached instance, and a miss is not
        // added to the cache, unlike Parse.
        if (CachedModInfos.TryGetValue(ModVersionString, out ModInfo Mod))
        {
            _Creator = Mod.Creator;
            Name = Mod.Name;
            Version = Mod.Version;
        }
        else
        {
            var SplitStr = ModVersionString.Split('-');
            // "Some-Author-CoolMod-1.2.3" gives Offset 2: Creator "Some-Author", Name "CoolMod",
            // Version 1.2.3; "Author-CoolMod" gives Offset 1 and a null version. Version.TryParse
            // needs two components, so "Author-Mod-1" yields Creator "Author-Mod", Name "1".
            var Offset = Version.TryParse(SplitStr[SplitStr.Length - 1], out var ParsedVersion) ? 2 : 1;

            _Creator = string.Join('-', SplitStr, 0, SplitStr.Length - Offset);
            Name = SplitStr[SplitStr.Length - Offset];
            Version = ParsedVersion;
        }
    }
    public ModInfo WithVersion(Version ModVersion)
    {
        return new ModInfo(Creator, Name, ModVersion);
    }
    #endregion

    #region Parsers & Comparers
    public static ModInfo Parse(string input)
    {
        if (CachedModInfos.TryGetValue(input, out var Cached)) return Cached;

        var SplitStr = input.Split('-');
        var Offset = Version.TryParse(SplitStr[SplitStr.Length - 1], out var ParsedVersion) ? 2 : 1;

        // Same splitting as SetInfo; the new instance is stored under the input string before it
        // is returned.
        return CachedModInfos[input] = new(string.Join('-', SplitStr, 0, SplitStr.Length - Offset), SplitStr[SplitStr.Length - Offset], ParsedVersion);
    }
    public static bool TryParse(string input, out ModInfo result)
    {
        // Needs at least two hyphens, so "Creator-Name" is rejected here although Parse accepts
        // it.
        if (Utility.IsNullOrWhiteSpace(input) || input.Count((x) => x == '-') < 2) { result = null; return false; }
        result = Parse(input);
        return true;
    }
    public bool Equals(ModInfo B)
    {
        return B is not null && Creator == B.Creator && Name == B.Name && Version == B.Version;
    }
    public override bool Equals(object obj)
    {
        return Equals(obj as ModInfo);
    }
    /// <summary>
    /// Equality and the == and != operators compare Creator, Name and Version; this hash is built
    /// from the same three.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Creator, Name, Version);
    }
    public static bool operator ==(ModInfo A, ModInfo B)
    {
        // A null left side equals only a null right side; otherwise Equals handles a null right
        // side.
        return A is null ? B is null : A.Equals(B);
    }
    public static bool operator !=(ModInfo A, ModInfo B)
    {
        return !(A == B);
    }
    #endregion
}
