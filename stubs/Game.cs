// Stand-ins for the game's own classes (global namespace, as in the game): what a level, the
// shop and the lobby hold, with only the members that EnemyReport, the example and the tests
// use; and StandInGame, the one helper that builds that world for the example and the tests.
// It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public LocalizedAsset enemyNameLocalized;
    public Difficulty difficulty;
    public Enemy Enemy;
    public PhotonView photonView;
    public bool SetupDone = true;
    public bool Spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(PhotonMessageInfo _info = default)
    {
        Spawned = true;
        Enemy.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnRPC(PhotonMessageInfo _info = default)
    {
        Spawned = false;
        Enemy.gameObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public EnemyOnScreen OnScreen;
    public Transform CenterTransform;
    public int VisionMask = ~0;
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead, deadImpulse;
}

public class EnemyOnScreen : MonoBehaviour
{
    public float maxDistance = 20f;
    public bool enableOnCameraOverride;
    public Transform[] points;
    public float paddingWidth = 0.1f, paddingHeight = 0.1f;
}

public class EnemyRigidbody : MonoBehaviour
{
    public GrabForce grabForceNeeded;
}

public class GrabForce : ScriptableObject
{
    public float amount;
}

public class LocalizedAsset : ScriptableObject
{
    public LocalizedString stringReference;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
}

public class PrefabRef
{
    public string resourcePath;
    public AssetBundle Bundle;
    public string ResourcePath => resourcePath;
    // The prefab, from its bundle, Resources or the registered network prefabs.
    public GameObject Prefab => (Bundle != null && Bundle.assets.TryGetValue(resourcePath, out Object bundled) ? bundled : Resources.assets.TryGetValue(resourcePath, out Object stored) ? stored : NetworkPrefabs.Prefabs.TryGetValue(resourcePath, out GameObject registered) ? registered : null) as GameObject;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemyParent> enemiesSpawned = new();
    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public enum LevelKind { MainMenu, Level, Shop, Lobby }
    public static RunManager instance;
    public LevelKind levelCurrent;
    public int levelsCompleted;
    public Dictionary<string, Object> singleplayerPool = new();
    public DefaultPool multiplayerPool = new();
    void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;
    void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Outro }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new();
    void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public PhotonView PhotonView;
    public bool Generated;
    static int nextViewID = 1002;
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone()
    {
        Generated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (PrefabRef reference in enemySetup.spawnObjects)
        {
            GameObject spawned = Instantiate(reference.Prefab);
            spawned.transform.position = position;
            EnemyParent parent = spawned.GetComponentInChildren<EnemyParent>(true);
            parent.photonView.ViewID = nextViewID++;
            EnemyDirector.instance.enemiesSpawned.Add(parent);
            parent.SpawnRPC(SemiFunc.IsMultiplayer() ? new PhotonMessageInfo(PhotonNetwork.ServerTimestamp) : default);
        }
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName, steamID;
    public int steamIDshort;
    public bool deadSet, isDisabled;
    public PlayerHealth playerHealth;
    public PlayerLocalCamera localCamera;
    public PhotonView photonView;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public bool overrideActive;
    public bool GetOverrideActive() => overrideActive;
}

public class PlayerTumble : MonoBehaviour { }

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public string playerSteamID;
    void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeStrength = new();
    void Awake() => instance = this;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;
    void Awake() => Instance = this;
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    void Awake() => instance = this;
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    void Awake() => instance = this;
}

public class GoalUI : MonoBehaviour
{
    public static GoalUI instance;
    void Awake() => instance = this;
}

public class LevelUI : MonoBehaviour
{
    public static LevelUI instance;
    public RectTransform transformOffset;
    void Awake() => instance = this;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    void Awake() => Instance = this;
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool Active;
    void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour { }

public class MenuButton : MonoBehaviour
{
    public float buttonPitch = 1f;
}

public class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
    public RectTransform scrollHandle;
    // Read and written by MenuLib through reflection.
#pragma warning disable CS0169
    float scrollHandleTargetPosition;
#pragma warning restore CS0169
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public Vector3 soundPosition;
    void Awake() => instance = this;

    /// <summary>The escape menu: a page that runs the builders added to it through MenuAPI.</summary>
    public void OpenEscapeMenu()
    {
        currentMenuPage = new GameObject("Escape Menu", typeof(RectTransform), typeof(MenuPage)).GetComponent<MenuPage>();
        foreach (MenuAPI.BuilderDelegate builder in MenuAPI.escapeMenuBuilders) builder(currentMenuPage.transform);
    }

    public void CloseEscapeMenu()
    {
        Destroy(currentMenuPage?.gameObject);
        currentMenuPage = null;
    }
}

public class Sound
{
    // Plays nothing: the stand-in has no audio.
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) { }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public Sound newLineSound = new();
    void Awake() => instance = this;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent == RunManager.LevelKind.Level;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == RunManager.LevelKind.Shop;
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == RunManager.LevelKind.Lobby;
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) => GameDirector.instance.PlayerList.FirstOrDefault(avatar => avatar != null && avatar.photonView.Owner == player);

    /// <summary>Whether the point is in front of the main camera and inside its view, widened by the padding (a share of the view on each side).</summary>
    public static bool OnScreen(Vector3 position, float paddWidth, float paddHeight)
    {
        Camera camera = CameraUtils.Instance.MainCamera;
        // Heights are measured along world up rather than the camera's own up, so the result
        // agrees with a Unity viewport projection only for a camera that is neither pitched nor
        // rolled.
        Vector3 forward = camera.transform.forward.normalized, up = new(0, 1, 0), right = Vector3.Cross(up, forward).normalized;
        Vector3 offset = position - camera.transform.position;
        float depth = Vector3.Dot(offset, forward);
        if (depth <= 0) return false;
        float half_height = depth * (float)Math.Tan(camera.fieldOfView * Math.PI / 360), half_width = half_height * camera.aspect;
        float x = 0.5f + Vector3.Dot(offset, right) / half_width / 2, y = 0.5f + Vector3.Dot(offset, up) / half_height / 2;
        return x >= -paddWidth && x <= 1 + paddWidth && y >= -paddHeight && y <= 1 + paddHeight;
    }
}

/// <summary>
/// Builds the stand-in game for the example and the tests: enemy setups, a level, the shop or the
/// lobby, a multiplayer room; and reads the screen and clicks its buttons as a player would.
/// </summary>
public static class StandInGame
{
    static GameObject assets;

    /// <summary>A new world: no objects, no room, no events, no assets; config files under config_path.</summary>
    public static void Reset(string config_path)
    {
        EngineLoop.Reset();
        PhotonNetwork.Reset();
        NetworkedEvent.Reset();
        NetworkPrefabs.Reset();
        MenuAPI.Reset();
        Resources.assets.Clear();
        LocalizationSettings.Reset("ja", "en");
        Paths.ConfigPath = config_path;
        // Prefabs are assets: they sit under an inactive root that outlives scenes, so they never run.
        assets = new GameObject("Assets") { hideFlags = HideFlags.DontSave };
        assets.SetActive(false);
        // A new game starts in the main menu: no player and no map yet.
        PlayerAvatar.instance = null;
        Map.Instance = null;
        new GameObject("Run Manager", typeof(RunManager), typeof(GameManager)).hideFlags = HideFlags.DontSave;
    }

    /// <summary>
    /// An enemy setup "Enemy - NAME" that spawns count copies of one prefab, found at
    /// "Enemies/Enemy - NAME" in Resources, or registered as a network prefab (a modded enemy).
    /// </summary>
    public static EnemySetup CreateEnemySetup(string name, EnemyParent.Difficulty difficulty, string english_name, float grab_force, int count = 1, bool registered = false)
    {
        GameObject prefab = new("Enemy - " + name, typeof(EnemyParent), typeof(PhotonView));
        prefab.transform.SetParent(assets.transform);
        GameObject body = new("Enable", typeof(Enemy), typeof(EnemyHealth), typeof(EnemyOnScreen), typeof(EnemyRigidbody), typeof(SphereCollider));
        body.transform.SetParent(prefab.transform);
        body.SetActive(false);
        EnemyParent parent = prefab.GetComponent<EnemyParent>();
        parent.enemyName = name;
        parent.difficulty = difficulty;
        parent.photonView = prefab.GetComponent<PhotonView>();
        parent.Enemy = body.GetComponent<Enemy>();
        parent.Enemy.Health = body.GetComponent<EnemyHealth>();
        parent.Enemy.OnScreen = body.GetComponent<EnemyOnScreen>();
        parent.enemyNameLocalized = new LocalizedAsset { stringReference = new LocalizedString { TableReference = "Enemies", TableEntryReference = name } };
        LocalizationSettings.StringDatabase.strings[("Enemies", name, "en")] = english_name;
        body.GetComponent<EnemyRigidbody>().grabForceNeeded = new GrabForce { name = "Grab Force", amount = grab_force };
        string path = "Enemies/Enemy - " + name;
        if (registered) NetworkPrefabs.RegisterNetworkPrefab(path, prefab);
        else Resources.assets[path] = prefab;
        EnemySetup setup = new() { name = "Enemy - " + name };
        for (int index = 0; index < count; index++) setup.spawnObjects.Add(new PrefabRef { resourcePath = path });
        return setup;
    }

    /// <summary>
    /// Plays in a room: the local player is actor 1 (host) or 2 (client, with actor 1 the host);
    /// the named players follow. The others run the same plug-in, so they publish the same event codes.
    /// </summary>
    public static void JoinRoom(bool host, params string[] names)
    {
        Room room = new();
        List<string> players = (host ? new[] { "You" } : new[] { "Host", "You" }).Concat(names).ToList();
        for (int index = 0; index < players.Count; index++) room.Players.Add(index + 1, new Player(index + 1, players[index]));
        PhotonNetwork.CurrentRoom = room;
        PhotonNetwork.MasterClient = room.Players[1];
        PhotonNetwork.LocalPlayer = room.Players[host ? 1 : 2];
        // Every player gets the local player's own property table, so what the local player
        // publishes reads the same for each actor; in Photon each player has a separate table,
        // synchronised through the server.
        foreach (Player player in room.Players.Values) player.CustomProperties = PhotonNetwork.LocalPlayer.CustomProperties;
        GameManager.instance.gameMode = 1;
    }

    /// <summary>Loads a level, the shop or the lobby with these setups, and ends with GenerateDone as the game does.</summary>
    public static void LoadLevel(RunManager.LevelKind kind, int levels_completed, params EnemySetup[] setups)
    {
        EngineLoop.LoadScene();
        RunManager.instance.levelCurrent = kind;
        RunManager.instance.levelsCompleted = levels_completed;
        GameObject level = new("Level", typeof(GameDirector), typeof(EnemyDirector), typeof(LevelGenerator), typeof(PhotonView), typeof(StatsManager), typeof(MenuManager), typeof(TruckScreenText), typeof(PlayerController));
        foreach (EnemySetup setup in setups)
        {
            EnemyParent.Difficulty difficulty = setup.spawnObjects[0].Prefab?.GetComponent<EnemyParent>()?.difficulty ?? EnemyParent.Difficulty.Difficulty1;
            (difficulty == EnemyParent.Difficulty.Difficulty1 ? EnemyDirector.instance.enemiesDifficulty1 : difficulty == EnemyParent.Difficulty.Difficulty2 ? EnemyDirector.instance.enemiesDifficulty2 : EnemyDirector.instance.enemiesDifficulty3).Add(setup);
        }
        LevelGenerator.Instance.PhotonView = level.GetComponent<PhotonView>();
        LevelGenerator.Instance.PhotonView.ViewID = 1;
        GameObject hud = new("HUD", typeof(GoalUI), typeof(LevelUI), typeof(Map), typeof(MapToolController));
        LevelUI.instance.transformOffset = new GameObject("Offset", typeof(RectTransform)).transform as RectTransform;
        LevelUI.instance.transformOffset.SetParent(hud.transform);
        GameObject camera = new("Main Camera", typeof(Camera), typeof(PlayerLocalCamera), typeof(CameraUtils), typeof(CameraPosition), typeof(RenderTextureMain));
        CameraUtils.Instance.MainCamera = camera.GetComponent<Camera>();
        IEnumerable<Player> players = PhotonNetwork.CurrentRoom?.Players.Values.ToList() ?? new List<Player> { new Player(1, "You") };
        foreach (Player player in players)
        {
            PlayerAvatar avatar = new GameObject("Player - " + player.NickName, typeof(PlayerAvatar), typeof(PlayerHealth), typeof(PhotonView)).GetComponent<PlayerAvatar>();
            avatar.playerName = player.NickName;
            avatar.steamID = "7656119800000000" + player.ActorNumber;
            avatar.steamIDshort = player.ActorNumber;
            avatar.playerHealth = avatar.GetComponent<PlayerHealth>();
            avatar.photonView = avatar.GetComponent<PhotonView>();
            avatar.photonView.Owner = player;
            avatar.photonView.ViewID = player.ActorNumber * 1000 + 1;
            GameDirector.instance.PlayerList.Add(avatar);
            if (PhotonNetwork.LocalPlayer != null && player != PhotonNetwork.LocalPlayer) continue;
            PlayerAvatar.instance = avatar;
            avatar.localCamera = camera.GetComponent<PlayerLocalCamera>();
            PlayerController.instance.playerSteamID = avatar.steamID;
        }
        LevelGenerator.Instance.GenerateDone();
    }

    public static void Spawn(EnemySetup setup, Vector3 position) => LevelGenerator.Instance.EnemySpawn(setup, position);

    public static void Despawn(EnemySetup setup)
    {
        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned.Where(parent => parent != null && parent.Spawned && parent.name == setup.name + "(Clone)"))
            parent.DespawnRPC(SemiFunc.IsMultiplayer() ? new PhotonMessageInfo(PhotonNetwork.ServerTimestamp) : default);
    }

    /// <summary>A wall: a sphere that blocks sight.</summary>
    public static GameObject Wall(Vector3 position, float radius, string tag = "Untagged")
    {
        GameObject wall = new("Wall", typeof(SphereCollider)) { tag = tag };
        wall.transform.position = position;
        wall.GetComponent<SphereCollider>().radius = radius;
        return wall;
    }

    static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

    // Active, and in no page that is closed.
    static bool Shown(GameObject shown)
    {
        for (Transform transform = shown.transform; transform != null; transform = transform.parent)
            if (transform.GetComponent<REPOPopupPage>() is { } page && !page.open) return false;
        return shown.activeInHierarchy;
    }

    static string Owner(Transform transform)
    {
        for (; transform != null; transform = transform.parent)
        {
            if (transform.GetComponent<REPOPopupPage>() != null) return "Popup";
            if (transform.GetComponent<MenuPage>() != null) return "Escape menu";
            if (transform.GetComponent<GoalUI>() != null) return "HUD";
        }
        return "Screen";
    }

    /// <summary>Each visible label (active, enabled, not fully transparent) and icon, with the page or HUD it belongs to.</summary>
    public static List<string> Screen()
    {
        List<string> lines = new();
        foreach (GameObject shown in EngineLoop.objects.Where(Shown).ToList())
        {
            if (shown.GetComponent<TextMeshProUGUI>() is { } label && label.enabled && label.color.a > 0 && !string.IsNullOrWhiteSpace(label.text))
                lines.Add($"{Owner(shown.transform)}: {label.text.Replace("\n", " | ").TrimEnd(' ', '|')}");
            if (shown.GetComponent<Image>() is { } image && image.enabled && image.color.a > 0 && image.sprite != null)
                lines.Add($"{Owner(shown.transform)}: [icon {image.sprite.texture.width}x{image.sprite.texture.height}] {Plain(Label(shown.transform.parent))}");
        }
        return lines;
    }

    // An element's label is its first child's text.
    static string Label(Transform element) => element != null && element.childCount > 0 ? element.GetChild(0).GetComponent<TextMeshProUGUI>()?.text : null;

    /// <summary>
    /// Clicks an active button or toggle: by its label ("Strength", "AUTO REPORT"), or by its label
    /// after the label of the row it sits in ("Gnome +1"). Returns whether one reacted.
    /// </summary>
    public static bool Click(string text)
    {
        foreach (GameObject shown in EngineLoop.objects.Where(Shown).ToList())
        {
            string label = Plain(Label(shown.transform)).Trim();
            if (label.Length == 0 || !(text == label || text.EndsWith(" " + label) && Plain(Label(shown.transform.parent)).Contains(text.Substring(0, text.Length - label.Length - 1)))) continue;
            if (shown.GetComponent<REPOToggle>() is { } toggle)
            {
                toggle.SetState(!toggle.state, true);
                return true;
            }
            if (shown.GetComponent<Button>() is { } button && button.Click()) return true;
        }
        return false;
    }
}
