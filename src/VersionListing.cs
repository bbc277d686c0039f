/*
 * One version entry of a package listing; its dependency strings become ModInfo values through
 * that type's converter. Mod has no JSON attribute, so Info, Creator, Name and Full_Name need it
 * assigned before use.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LethalModManager;

public class VersionListing
{
    public ModListing Mod;
    public ModInfo Info { get => Mod.Info; }
    public string Creator { get => Info.Creator; }
    public string Name { get => Info.Name; }
    public string Full_Name { get => Info.Full_Name; }

    [JsonProperty("version_number")]
    public Version Version;
    [JsonProperty("full_name")]
    public string Full_Version;

    [JsonProperty("description")]
    public string Desc;

    public string Icon;

    [JsonProperty("dependencies")]
    public List<ModInfo> Dependencies;
    /// <summary>
    /// ModInfo.Download enumerates only the keys of this map; the int values are not read there.
    /// </summary>
    public Dictionary<ModInfo, int> FilteredDependencies;

    [JsonProperty("downloads")]
    public int Downloads;

    [JsonProperty("date_created")]
    public DateTime Created;

    [JsonProperty("is_active")]
    public bool Active;

    [JsonProperty("file_size")]
    public long Size;

    // Stats
    public int Dependents = 0;
    public int OnceDependents = 0;
    public int CurrentDependents = 0;
}
