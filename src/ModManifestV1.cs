/*
 * Mirrors a mod manifest's JSON, with dependency strings turned into ModInfo values by its
 * converter. DirectoryPath and UserEnabled carry no JsonProperty attribute; UserEnabled starts
 * false.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json;

namespace LethalModManager;

public class ModManifestV1
{
    // Manifest Info
    [JsonProperty("name")]
    public string Name;
    [JsonProperty("version_number")]
    public Version Version;
    [JsonProperty("website_url")]
    public string Website;
    [JsonProperty("description")]
    public string Desc;

    [JsonProperty("dependencies")]
    public List<ModInfo> Dependencies;

    // Sys File(s) Info
    public string DirectoryPath;
    public bool UserEnabled = false;
}
