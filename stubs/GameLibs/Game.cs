// Stand-in for the game's own classes (MenuManager, GameNetworkManager, SteamLobbyManager, LobbySlot, InitializeGame,
// PreInitSceneScript, GameNetcodeStuff) and its scenes, built in code with only what the plugin and its patches touch.
using System.Collections;
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour { }
}

public class PreInitSceneScript : MonoBehaviour
{
    public GameObject launchSettingsPanelsContainer;
    public GameObject splashScreen;
    bool splashDone;

    void Update()
    {
        if (splashDone || !SplashScreen.isFinished) return;
        splashDone = true;
        splashScreen.SetActive(false);
        SkipToFinalSetting();
    }

    /// <summary>Shows the Online/LAN launch panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToFinalSetting() => launchSettingsPanelsContainer.SetActive(true);

    public void ChooseLaunchOption(bool online) => SceneManager.LoadScene(online ? "InitScene" : "InitSceneLANMode");
}

public class InitializeGame : MonoBehaviour
{
    public bool runBootUpScreen = true;
    public GameObject bootUpScreen;
    int framesLeft = 60;

    void Start()
    {
        if (!runBootUpScreen) { SceneManager.LoadScene("MainMenu"); return; }
        bootUpScreen.SetActive(true);
        Debug.Log("Boot animation playing");
    }

    void Update()
    {
        if (runBootUpScreen && --framesLeft == 0) SceneManager.LoadScene("MainMenu");
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public const string GameVersion = "73";
    public static GameNetworkManager Instance;
    public bool disableSteam;
    public bool firstTimeInMenu = true;
    public bool waitingForLobbyDataRefresh;
    public Lobby? currentLobby;

    void Awake() => Instance = this;

    public async void StartHost()
    {
        Lobby? lobby = await SteamMatchmaking.CreateLobbyAsync(4);
        SteamMatchmaking_OnLobbyCreated(lobby.HasValue ? Result.OK : Result.Fail, lobby.GetValueOrDefault());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SteamMatchmaking_OnLobbyCreated(Result result, Lobby lobby)
    {
        if (result != Result.OK) { Debug.LogError($"Lobby could not be created! {result}"); return; }
        lobby.SetData("name", "Lobby " + lobby.Id);
        lobby.SetData("vers", GameVersion);
        lobby.SetData("chal", "f");
        currentLobby = lobby;
        Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(true, RoomEnter.Success, $"Hosting lobby {lobby.Id}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LobbyDataIsJoinable(Lobby lobby)
    {
        if (lobby.GetData("vers") != GameVersion)
        {
            Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, RoomEnter.DoesntExist, "The server host is playing on a different version of the game.");
            return false;
        }
        if (lobby.MemberCount >= lobby.MaxMembers)
        {
            Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, RoomEnter.Full, "The server is full!");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinLobby(Lobby lobby, SteamId id)
    {
        if (!lobby.Exists || !LobbyDataIsJoinable(lobby)) return;
        lobby.SetData("__members", (lobby.MemberCount + 1).ToString());
        currentLobby = lobby;
        Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(true, RoomEnter.Success, $"Joined lobby {id}");
    }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuButtons;
    public GameObject lanWarningContainer;
    public GameObject menuNotification;
    public GameObject loadingScreen;
    public TextMeshProUGUI loadingText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (GameNetworkManager.Instance.firstTimeInMenu)
        {
            GameNetworkManager.Instance.firstTimeInMenu = false;
            menuNotification.SetActive(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfirmHostButton() => GameNetworkManager.Instance.StartHost();

    public void SetLoadingScreen(bool isLoading, RoomEnter result = RoomEnter.Error, string overrideMessage = "")
    {
        loadingScreen.SetActive(true);
        loadingText.text = string.IsNullOrEmpty(overrideMessage) ? (isLoading ? "Loading..." : $"Could not join: {result}") : overrideMessage;
        Debug.Log(loadingText.text);
    }
}

public class SteamLobbyManager : MonoBehaviour
{
    public enum LobbyListDistanceSetting { Close, Far, Worldwide }
    public int sortByDistanceSetting = (int)LobbyListDistanceSetting.Worldwide;
    public TextMeshProUGUI serverListBlankText;
    public Transform levelListContainer;
    public TMP_InputField serverTagInputField;
    public GameObject LobbySlotPrefab;
    private Coroutine loadLobbyListCoroutine;
    private float refreshServerListTimer;
    private bool sortWithChallengeMoons;
    private Lobby[] currentLobbyList;
    private float lobbySlotPositionOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => LoadServerList();

    /// <summary>The game's own search: lobbies of any distance without challenge moons, with a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async void LoadServerList()
    {
        if (GameNetworkManager.Instance.waitingForLobbyDataRefresh) return;
        if (loadLobbyListCoroutine != null) StopCoroutine(loadLobbyListCoroutine);
        refreshServerListTimer = 0f;
        serverListBlankText.text = "Loading server list...";
        foreach (LobbySlot slot in Object.FindObjectsOfType<LobbySlot>()) Object.Destroy(slot.gameObject);
        GameNetworkManager.Instance.waitingForLobbyDataRefresh = true;
        LobbyQuery query = SteamMatchmaking.LobbyList.FilterDistanceWorldwide();
        if (!sortWithChallengeMoons) query = query.WithKeyValue("chal", "f");
        currentLobbyList = await query.WithSlotsAvailable(1).RequestAsync();
        GameNetworkManager.Instance.waitingForLobbyDataRefresh = false;
        serverListBlankText.gameObject.SetActive(currentLobbyList == null || currentLobbyList.Length == 0);
        serverListBlankText.text = "No available servers to join.";
        if (currentLobbyList == null) return;
        DebugLogServerList();
        lobbySlotPositionOffset = 0f;
        loadLobbyListCoroutine = StartCoroutine(loadLobbyListAndFilter(currentLobbyList));
    }

    private void DebugLogServerList()
    {
        foreach (Lobby lobby in currentLobbyList) Debug.Log($"Lobby #{lobby.Id}: {lobby.GetData("name")}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator loadLobbyListAndFilter(Lobby[] lobbyList)
    {
        foreach (Lobby lobby in lobbyList)
        {
            LobbySlot slot = Object.Instantiate(LobbySlotPrefab, levelListContainer).GetComponent<LobbySlot>();
            slot.thisLobby = lobby;
            slot.LobbyName.text = lobby.GetData("name");
            slot.playerCount.text = $"{lobby.MemberCount} / {lobby.MaxMembers}";
            lobbySlotPositionOffset -= 42f;
            yield return null;
        }
    }
}

public class LobbySlot : MonoBehaviour
{
    public TextMeshProUGUI LobbyName;
    public TextMeshProUGUI playerCount;
    public Lobby thisLobby;

    void Awake() => transform.Find("JoinButton").GetComponent<Button>().onClick.AddListener(JoinButton);

    public void JoinButton() => GameNetworkManager.Instance.JoinLobby(thisLobby, thisLobby.Id);
}

/// <summary>Builds the game's scenes in code.</summary>
public static class GameScenes
{
    static GameObject Make(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    static TextMeshProUGUI Label(Transform parent, string name, string text)
    {
        var label = Make(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Button MakeButton(string name, Transform parent, string text, UnityEngine.Events.UnityAction onClick)
    {
        var button = Make(name, parent).AddComponent<Button>();
        Label(button.transform, "Text (TMP)", text);
        button.onClick.AddListener(onClick);
        return button;
    }

    public static void Register()
    {
        Engine.RegisterScene("PreInitScene", () =>
        {
            var canvas = Make("Canvas", null).transform;
            var panel = Make("LaunchSettingsPanels", canvas, false);
            var script = Make("PreInitSceneScript", null).AddComponent<PreInitSceneScript>();
            script.launchSettingsPanelsContainer = panel;
            script.splashScreen = Make("UnitySplashScreen", null);
            MakeButton("OnlineButton", panel.transform, "ONLINE", () => script.ChooseLaunchOption(true));
            MakeButton("LANButton", panel.transform, "LAN", () => script.ChooseLaunchOption(false));
        });
        Engine.RegisterScene("InitScene", () => BuildInitScene(false));
        Engine.RegisterScene("InitSceneLANMode", () => BuildInitScene(true));
        Engine.RegisterScene("MainMenu", BuildMainMenu);
    }

    static void BuildInitScene(bool lan)
    {
        var init = Make("InitializeGame", null).AddComponent<InitializeGame>();
        init.bootUpScreen = Make("BootUpScreen", init.transform, false);
        Label(init.bootUpScreen.transform, "Text (TMP)", "BOOTING...");
        var network = GameNetworkManager.Instance;
        if (network == null)
        {
            var host = Make("NetworkManager", null);
            Object.DontDestroyOnLoad(host);
            network = host.AddComponent<GameNetworkManager>();
        }
        network.disableSteam = lan;
        Debug.Log($"Starting the game in {(lan ? "LAN" : "Online")} mode");
    }

    static void BuildMainMenu()
    {
        bool lan = GameNetworkManager.Instance.disableSteam;
        var canvas = Make("Canvas", null).transform;
        var menu = Make("MenuManager", null).AddComponent<MenuManager>();
        menu.menuButtons = Make("MainButtons", canvas);
        var host = MakeButton("HostButton", menu.menuButtons.transform, "> Host", () => menu.ConfirmHostButton());
        host.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, -40, 0);

        var lobbyList = Make("LobbyList", canvas, false);
        MakeButton("ListLobbiesButton", menu.menuButtons.transform, "> Join a crew", () => lobbyList.SetActive(true)).GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, -80, 0);
        var lobbies = lobbyList.AddComponent<SteamLobbyManager>();
        lobbies.serverListBlankText = Label(lobbyList.transform, "ServerListBlankText", "");
        lobbies.serverTagInputField = Make("TagInput", lobbyList.transform).AddComponent<TMP_InputField>();
        MakeButton("RefreshButton", lobbyList.transform, "Refresh", () => lobbies.LoadServerList());
        MakeButton("BackButton", lobbyList.transform, "Back", () => lobbyList.SetActive(false));
        lobbies.levelListContainer = Make("ListContainer", lobbyList.transform).transform;
        var slot = new GameObject("LobbySlot", true);
        var lobbySlot = slot.AddComponent<LobbySlot>();
        lobbySlot.LobbyName = Label(slot.transform, "ServerName", "");
        lobbySlot.playerCount = Label(slot.transform, "NumPlayers", "");
        var join = new GameObject("JoinButton", true);
        join.transform.SetParent(slot.transform, false);
        join.AddComponent<Button>();
        var joinText = new GameObject("Text (TMP)", true);
        joinText.transform.SetParent(join.transform, false);
        joinText.AddComponent<TextMeshProUGUI>().text = "Join";
        lobbies.LobbySlotPrefab = slot;

        menu.menuNotification = Make("UpdatePopup", canvas, false);
        Label(menu.menuNotification.transform, "Text (TMP)", "A new update is out!");
        MakeButton("CloseButton", menu.menuNotification.transform, "[ Close ]", () => menu.menuNotification.SetActive(false));
        menu.lanWarningContainer = Make("LANWarning", canvas, lan);
        Label(menu.lanWarningContainer.transform, "Text (TMP)", "You are in LAN mode.");
        MakeButton("CloseButton", menu.lanWarningContainer.transform, "[ Close ]", () => menu.lanWarningContainer.SetActive(false));
        menu.loadingScreen = Make("LoadingScreen", canvas, false);
        menu.loadingText = Label(menu.loadingScreen.transform, "Text (TMP)", "");
    }
}
