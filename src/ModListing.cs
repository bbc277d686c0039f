/*
 * Holds one package entry from Thunderstore's package-list JSON, where the "full_name" string
 * becomes a ModInfo through its converter. Creator, Name and Full_Name read through Info, so they
 * need it set. The stat counters at the end carry no JsonProperty attribute and start at zero.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace LethalModManager;

public class ModListing
{
    [JsonProperty("full_name")]
    public ModInfo Info { get; set; }
    public string Creator { get => Info.Creator; }
    public string Name { get => Info.Name; }
    public string Full_Name { get => Info.Full_Name; }

    [JsonProperty("date_created")]
    public DateTime Created;
    [JsonProperty("date_updated")]
    public DateTime Updated;

    [JsonProperty("rating_score")]
    public int Likes;

    [JsonProperty("is_pinned")]
    public bool Pinned;
    [JsonProperty("is_deprecated")]
    public bool Deprecated;
    [JsonProperty("has_nsfw_content")]
    public bool NSFW;

    [JsonProperty("categories")]
	public List<string> Tags;

	[JsonProperty("versions")]
	public List<VersionListing> Versions;

	// Stats
	public int Downloads = 0;
	public int Dependents = 0;
	public int OnceDependents = 0;
    public int CurrentDependents = 0;
}
