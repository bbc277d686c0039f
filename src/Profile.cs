/*
 * Groups a profile's descriptive strings, its directory and its local mods keyed by string. Each
 * LocalMod links back to its profile, manifest and ModInfo, and starts inactive with status
 * Missing.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using System.Reflection;
using UnityEngine.UI;

namespace LethalModManager;

public class Profile
{
    public string Name;
    public string Desc;
    public string Author;
    public string Linked;
    public DirectoryInfo ProfilePath;
    public Dictionary<string, LocalMod> Mods;
}

public class LocalMod
{
    public Profile LinkedProfile;
    public ModManifestV1 Manifest;
    public ModInfo Mod;
    public List<string> LinkedConfigs;
    
    public string CorePath;
    public string PatchersPath;
    public string PluginsPath;
    public string TempZipPath;
    public string CachedZipPath;
    public bool Active = false;

    public ModStatus Status = ModStatus.Missing;
}
