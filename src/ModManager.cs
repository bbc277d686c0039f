using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;



namespace LethalModManager
{
    [BepInPlugin("Veldaro.LethalModManager", "LethalModManager", ModVersion)]
    [DefaultExecutionOrder(int.MaxValue)]
    public class ModManager : BaseUnityPlugin
    {
        public const string ModVersion = "0.1.6";
        internal static ManualLogSource MLS = BepInEx.Logging.Logger.CreateLogSource("Veldaro.LethalModManager");
        private readonly Harmony HarmonyX = new("Veldaro.LethalModManager");
        public static ModManager Instance;

        public static ConfigFile LMM_Config = new(Path.Combine("LethalModManager", "Settings.cfg"), true, MetadataHelper.GetMetadata(typeof(ModManager)));
        public static ConfigFile Mod_Config = new(Path.Combine(Paths.ConfigPath, "Veldaro.LethalModManager.cfg"), true, MetadataHelper.GetMetadata(typeof(ModManager)));

        public static ConfigEntry<bool> Active_LobbySearcher = Mod_Config.Bind("Active Settings", "LobbySearcher", true, "[Needs Restarting] LMM's lobby search for mod sync compatibility. (Handles basic stuff that other things that override the vanilla one typically handles, this will eventually be replaced with a lobby search in the LMM UI that won't affect the vanilla one at some point.)");

        public static ConfigEntry<bool> SharedRequiredInstantLoading = LMM_Config.Bind("Mod Sync Settings", "SharedRequiredInstantLoading", false, "Temporary setting for joining hosts and sharing the same required mods to instantly join rather than download a temp profile and what not. (Warning: This is more likely to cause you to accidentally have missing mods/configs.)");


        // Mod Button
        public static ConfigEntry<float> PositionalRelativityToHostButtonMultiplier = Mod_Config.Bind("Mods Button", "PositionalRelativityToHostButtonMultiplier", 1f, "If another button is above the Host button, please set this to 2.");


        public static ConfigEntry<float> UpdateTime = LMM_Config.Bind("API Settings", "UpdateTime", 30f, "How long (in minutes) between every API request to update mod info.");
        public static ConfigEntry<bool> ForceUpdateUponOpening = LMM_Config.Bind("API Settings", "ForceUpdateUponOpening", false, "If the mod data should update every time the game is opened REGARDLESS of the update timer.");

        public static ConfigEntry<bool> ScaleUI = LMM_Config.Bind("UI Settings", "ScaleUI", true, "If the UI should scale with your screen ratio.");
        public static ConfigEntry<float> ScaleBetweenWidthToHeight = LMM_Config.Bind("UI Settings", "ScaleBetweenWidthToHeight", 1f, "How the UI should scale with your screen ratio. (Width: 0 -> Height: 1)");


        public static ConfigEntry<string> ModsButtonText = LMM_Config.Bind("UI Settings", "LMM_ButtonText", "> LethalModManager", "Feel free to name it whatever you want. (Modpacks can't change your choice.)");

        public static ConfigEntry<int> RetryLogoLoadingTimes = LMM_Config.Bind("Thunderstore Settings", "RetryLogoLoadingTimes", 5, "How many times should LMM try to load a logo from online.");
        public static ConfigEntry<bool> SpecificModVersionLink = LMM_Config.Bind("Thunderstore Settings", "SpecificModVersionLink", false, "If clicking the Web icon on a mod should take you to the specific version.");
        public static ConfigEntry<bool> HideLinkIfMissingVersion = LMM_Config.Bind("Thunderstore Settings", "HideLinkIfMissingVersion", true, "If the Web icon should be hidden from a mod if missing the selected version.");
        public static ConfigEntry<bool> CountFlattenedDependencies = LMM_Config.Bind("Thunderstore Settings", "CountFlattenedDependencies", false, "If it should count flattened dependencies or just listed dependencies.");
        public static ConfigEntry<bool> SpecificModVersionDownloads = LMM_Config.Bind("Thunderstore Settings", "SpecificModVersionDownloads", false, "If it should only show the specific version's downloads.");
        public static ConfigEntry<bool> SpecificModVersionDependents = LMM_Config.Bind("Thunderstore Settings", "SpecificModVersionDependents", false, "If it should only count the dependents for the specific version.");
        public static ConfigEntry<string> ThunderstoreURL = LMM_Config.Bind("Thunderstore Settings", "ThunderstoreURL", "https://thunderstore.io", "The site that the package list, mods and mod sync profiles are fetched from.");
        public static ConfigEntry<DependentVersionChecks> ModpackVersionCheck = LMM_Config.Bind("Thunderstore Settings", "ModpackVersionCheck", DependentVersionChecks.Once, "How it should calculate those dependents.");


        public static ConfigEntry<bool> ForcedLobbySearch = Mod_Config.Bind("Search Settings", "ForcedLobbySearch", false, "If this is enabled, it will forcibly replace lobby searching if you want it to work regardless of other lobby mods that may change it.");
        public static ConfigEntry<bool> IncludeFullLobbies = Mod_Config.Bind("Search Settings", "IncludeFullLobbies", false, "Whether or not to show full lobbies. (You are weird.)");
        public static ConfigEntry<bool> OnlyShowModSyncLobbies = Mod_Config.Bind("Search Settings", "OnlyShowModSyncLobbies", false, "Whether or not to ONLY show lobbies with LMM hosts for mod sync.");



        public static DirectoryInfo DIR_LMM = Directory.CreateDirectory("LethalModManager");
        public static DirectoryInfo DIR_ModCache = DIR_LMM.CreateSubdirectory("ModCache");
        public static DirectoryInfo DIR_ModStorage = DIR_LMM.CreateSubdirectory("ModStorage");
        public static DirectoryInfo DIR_TempProfiles = DIR_LMM.CreateSubdirectory("TempProfiles");
        public static DirectoryInfo DIR_Profiles = DIR_LMM.CreateSubdirectory("Profiles");

        public static DirectoryInfo DIR_LethalCompany = DIR_LMM.Parent;
        public static DirectoryInfo DIR_CurrentProfile = Directory.GetParent(Paths.BepInExRootPath);

        public static List<string> DoorstopSettings = [.. File.ReadAllLines(Path.Combine(Paths.GameRootPath, "doorstop_config.ini"))];

        public static bool IsQuickReloaded = DoorstopSettings.Contains("isQuickReloaded=true");

        public static LaunchOptions QR_AutoLaunchMode = DoorstopSettings.LastOrDefault(x => x.StartsWith("reloadLaunchMode=")) switch
        {
            "reloadLaunchMode=Online" => LaunchOptions.Online,
            "reloadLaunchMode=LAN" => LaunchOptions.LAN,
            _ => LaunchOptions.None,
        };
        public static string ModSyncKey;
        public static int ModSyncCount;
        public static bool OpeningLobby = false;
        public static ulong? JoiningLobbyId = ulong.TryParse(DoorstopSettings.LastOrDefault(x => x.StartsWith("joiningLobbyId="))?.Replace("joiningLobbyId=", ""), out ulong lobbyId) ? lobbyId : null;


        public static bool HasQuickReloaded = false;
        public static bool SkippedLaunchModeMenu = false;

        public static bool QR_SkipSplash = Mod_Config.Bind("Quick Reload", "SkipSplash", true, "Whether or not to skip the Unity/Zeekerss splash screen when quick reloading.").Value;
        public static bool QR_SkipBootAnim = Mod_Config.Bind("Quick Reload", "SkipBootAnim", true, "Whether or not to skip the OS boot animation when quick reloading.").Value;

        public static bool QL_SkipSplash = Mod_Config.Bind("Quick Launch", "SkipSplash", false, "Whether or not to skip the Unity/Zeekerss splash screen.").Value;
        public static bool QL_SkipBootAnim = Mod_Config.Bind("Quick Launch", "SkipBootAnim", false, "Whether or not to skip the OS boot animation.").Value;
        public static LaunchOptions QL_AutoLaunchMode = Mod_Config.Bind("Quick Launch", "AutoLaunchMode", LaunchOptions.None, "What mode should be automatically selected.").Value;


        public static bool SkipSplash = IsQuickReloaded ? QR_SkipSplash : QL_SkipSplash;
        public static bool SkipBootAnim = IsQuickReloaded ? QR_SkipBootAnim : QL_SkipBootAnim;
        public static bool SkipUpdatePopup = Mod_Config.Bind("Quick Launch", "SkipUpdatePopup", false, "Whether or not to skip the update popup.").Value;
        public static bool SkipLANPopup = Mod_Config.Bind("Quick Launch", "SkipLANPopup", false, "Whether or not to skip the LAN popup.").Value;
        public static LaunchOptions AutoLaunchMode = IsQuickReloaded ? QR_AutoLaunchMode : QL_AutoLaunchMode;

        private void Awake()
        {
            Instance = this;

            MLS.LogWarning(DoorstopSettings.Join(delimiter: "\n"));

            if (IsQuickReloaded)
            {
                DoorstopSettings.Remove("isQuickReloaded=true");
                DoorstopSettings.Remove("reloadLaunchMode=LAN");
                DoorstopSettings.Remove("reloadLaunchMode=Online");

                for (int i = 0; i < DoorstopSettings.Count; i++)
                {
                    string setting = DoorstopSettings[i];
                    if (!setting.StartsWith("targetAssembly="))
                        continue;

                    DoorstopSettings[i] = $"targetAssembly=BepInEx\\core\\BepInEx.Preloader.dll";
                }

                File.WriteAllLines(Path.Combine(Paths.GameRootPath, "doorstop_config.ini"), DoorstopSettings.Where(x => !x.StartsWith("joiningLobbyId")));
            }
            else
            {
                try
                {
                    foreach (DirectoryInfo dir in DIR_TempProfiles.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                }
                catch (Exception ex)
                {
                    MLS.LogWarning(ex.Message);
                }
            }

            QuickLoad();

            gameObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.NotEditable | HideFlags.DontSave;
            DontDestroyOnLoad(gameObject);
            gameObject.name = "LethalModManager";

            gameObject.AddComponent<LMM_UI>();

            MLS.LogInfo("Loaded LethalModManager, patching.");

            JsonConvert.DefaultSettings = () =>
            new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new ModInfoConverter() }
            };

            HarmonyX.PatchAll(typeof(LMM_LobbySearcher));
            HarmonyX.PatchAll(typeof(LMM_ModHandler));
            HarmonyX.PatchAll(typeof(LMM_ModSyncer));

            // Finish up old clean up
            DirectoryInfo DIR_ToBeDeleted = new(Path.Combine(Paths.GameRootPath, "DELETE"));
            if (DIR_ToBeDeleted.Exists)
                DIR_ToBeDeleted.Delete(true);
            DIR_ToBeDeleted.Create();
            foreach (string file in Directory.GetFiles(Paths.GameRootPath, "*.lmm-delete", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    MLS.LogError(ex.Message);
                }
            }
            foreach (string file in Directory.GetFiles(Paths.BepInExRootPath, "*.lmm-delete", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    MLS.LogError(ex.Message);
                }
            }
            LMM_ModHandler.CreateProfile("Main Directory");
        }

        private void QuickLoad()
        {
            if (HasQuickReloaded)
                return;

            HasQuickReloaded = true;

            SceneManager.sceneLoaded += OnSceneLoaded;
            HarmonyX.PatchAll(typeof(ModManager));

            if (!SkipSplash)
                return;

            Task.Run(() =>
            {
                while (!SkippedLaunchModeMenu)
                    SplashScreen.Stop(SplashScreen.StopBehavior.StopImmediate);
                MLS.LogWarning(SplashScreen.isFinished);
            });
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "InitScene" || scene.name == "InitSceneLANMode")
            {
                SkippedLaunchModeMenu = true;

                if (SkipBootAnim && Object.FindObjectOfType<InitializeGame>() is InitializeGame bootupScreen)
                    bootupScreen.runBootUpScreen = false;
            }
            else if (scene.name == "MainMenu")
            {
                SkippedLaunchModeMenu = true;

                if (SkipUpdatePopup)
                    GameNetworkManager.Instance.firstTimeInMenu = false;

                if (SkipLANPopup && Object.FindObjectOfType<MenuManager>() is MenuManager menuManager)
                    menuManager.lanWarningContainer?.SetActive(false);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PreInitSceneScript), nameof(PreInitSceneScript.SkipToFinalSetting))]
        public static bool SkipToFinalSetting(PreInitSceneScript __instance)
        {
            if (AutoLaunchMode == LaunchOptions.None)
                return SkippedLaunchModeMenu = true;

            __instance.launchSettingsPanelsContainer?.SetActive(false);

            if (SkippedLaunchModeMenu)
                return false;

            SkippedLaunchModeMenu = true;
            SceneManager.LoadScene(AutoLaunchMode == LaunchOptions.LAN ? "InitSceneLANMode" : "InitScene");

            return false;
        }
    }

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0"), DebuggerNonUserCode]
    internal class Resource1
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resource1()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                ResourceManager temp = resourceMan;
                if (temp == null)
                {
                    temp = new ResourceManager("LethalModManager.Resource1", typeof(Resource1).Assembly);
                    resourceMan = temp;
                }
                return temp;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static byte[] LethalModManagerUI
        {
            get
            {
                object obj = ResourceManager.GetObject("LethalModManagerUI", resourceCulture);
                return (byte[])obj;
            }
        }
    }
}
