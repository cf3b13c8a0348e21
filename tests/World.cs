/*
 * Builds one world for each test: Console output goes to log, StandInGame is reset with a fresh
 * temporary config folder, four enemy setups are created, every raised Photon event is recorded
 * and succeeds or fails by sendSucceeds, and the plug-in is loaded through BepInEx's Chainloader.
 * Helpers step the engine loop, press keys, click labels, deliver events using the codes the
 * plug-in put in the local player's properties, and parse the sent payloads. Dispose undoes the
 * loop, console and folder changes.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

// The stand-ins' singletons are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnemyReport.Tests;

/// <summary>
/// One world a test: the stand-in game with four enemy setups, the plug-in loaded as BepInEx loads
/// it, the events it sends and the lines it logs.
/// </summary>
public abstract class World : IDisposable
{
    /// <summary>
    /// These index into the local player's code array; they are not event codes themselves.
    /// </summary>
    protected const int REPORT = 0, REQUEST = 1, MODE = 2;
    /// <summary>
    /// A GUID in the name keeps each world's config folder apart from the others.
    /// </summary>
    protected readonly string config = Path.Combine(Path.GetTempPath(), "EnemyReport-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly List<(byte code, object content, int[] targets)> sent = new();
    protected readonly StringWriter log = new();
    protected readonly List<EnemySetup> setups = new();
    protected readonly EnemySetup gnomes, animal, huntsman, slime;
    protected bool sendSucceeds = true;
    protected BaseUnityPlugin plugin;
    readonly TextWriter console = Console.Out;

    protected World()
    {
        // Redirected before loading, so the plug-in's log lines land in log.
        Console.SetOut(log);
        StandInGame.Reset(config);
        setups.Add(gnomes = StandInGame.CreateEnemySetup("Gnome", EnemyParent.Difficulty.Difficulty1, "Gnome", 5f, count: 3));
        setups.Add(animal = StandInGame.CreateEnemySetup("Animal", EnemyParent.Difficulty.Difficulty2, "Animal", 9f));
        setups.Add(huntsman = StandInGame.CreateEnemySetup("Hunter", EnemyParent.Difficulty.Difficulty3, "Huntsman", 12f));
        setups.Add(slime = StandInGame.CreateEnemySetup("Slime", EnemyParent.Difficulty.Difficulty2, "Slime", 20f, registered: true));
        // Every raised event is recorded, even when sendSucceeds makes the send report failure.
        PhotonNetwork.EventRaised = (code, content, options) =>
        {
            sent.Add((code, content, options.TargetActors));
            return sendSucceeds;
        };
        // Single() requires the assembly to yield exactly one plug-in.
        plugin = Chainloader.LoadPlugins(Assembly.Load("EnemyReport")).Single();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        Console.SetOut(console);
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    /// <summary>Unloads the plug-in, writes its config file, and loads it again.</summary>
    protected void Reload(string config_text)
    {
        UnityEngine.Object.Destroy(plugin.gameObject);
        // Unity destroys an object at the end of the frame, so one step removes the old plug-in
        // before the new one loads.
        EngineLoop.Step();
        File.WriteAllText(Path.Combine(config, "pellatro.EnemyReport.cfg"), config_text);
        plugin = Chainloader.LoadPlugins(Assembly.Load("EnemyReport")).Single();
    }

    /// <summary>
    /// Bind returns the already bound entry for this section and key, so this switches the loaded
    /// plug-in to manual mode.
    /// </summary>
    protected void Manual() => plugin.Config.Bind("General", "Auto Report", true, "").Value = false;

    /// <summary>
    /// Levels here are counted from 1, while LoadLevel takes them counted from 0.
    /// </summary>
    protected void Load(RunManager.LevelKind kind, int level) => StandInGame.LoadLevel(kind, level - 1, setups.ToArray());

    /// <summary>Level 1 reads the catalog that the next stage uses; the stage's start notice is over on return.</summary>
    protected void Stage(int level = 2, RunManager.LevelKind kind = RunManager.LevelKind.Level)
    {
        Load(RunManager.LevelKind.Level, 1);
        Run(0.5f);
        Load(kind, level);
        // 4.1 seconds lets the stage's start notice run out before the test continues.
        Run(4.1f);
    }

    protected static void Run(float seconds) => EngineLoop.Run(seconds);

    protected static string Screen() => string.Join("\n", StandInGame.Screen());

    protected static string Hud()
    {
        // The map is made active for one step so that the HUD lines are drawn.
        Map.Instance.Active = true;
        EngineLoop.Step();
        return string.Join("\n", StandInGame.Screen().Where(line => line.StartsWith("HUD")));
    }

    protected static void Key(KeyCode key)
    {
        EngineLoop.Press(key);
        EngineLoop.Step();
    }

    protected static void Open()
    {
        Key(KeyCode.R);
        Run(0.2f);
    }

    protected static bool Click(string text)
    {
        bool clicked = StandInGame.Click(text);
        Run(0.2f);
        return clicked;
    }

    protected static float Alpha(string text) => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().First(label => label.text.Contains(text)).color.a;

    protected static EnemyParent Spawn(EnemySetup setup, float x, float z)
    {
        StandInGame.Spawn(setup, new Vector3(x, 0, z));
        return EnemyDirector.instance.enemiesSpawned.Last();
    }

    protected static void Receive(int actor, int event_index, object payload)
    {
        // codes[MODE] is the code the plug-in listens on for mode events; the same holds for
        // REPORT and REQUEST.
        byte[] codes = PhotonNetwork.LocalPlayer.CustomProperties.Values.OfType<byte[]>().First();
        PhotonNetwork.DeliverEvent(new EventData { Code = codes[event_index], Sender = actor, CustomData = payload });
    }

    protected string[] Reports => sent.Select(e => e.content).OfType<string>().ToArray();

    /// <summary>The highest count that the host confirmed for this enemy, in the given mode; 0 if none.</summary>
    protected int Confirmed(int enemy_id, bool auto = true) => Reports
        .Where(json => json.Contains($"\"enemyId\":{enemy_id},") && json.Contains($"\"isAutoReport\":{(auto ? "true" : "false")}"))
        .Select(json => int.Parse(System.Text.RegularExpressions.Regex.Match(json, "\"confirmedCount\":(\\d+)").Groups[1].Value))
        .DefaultIfEmpty(0).Max();

    protected object[] Snapshot => sent.Select(e => e.content).OfType<object[]>().LastOrDefault();

    /// <summary>The host's stage token, from the snapshot that it sends to actor 2.</summary>
    protected int Token()
    {
        // Kind 0 is a stage request with ready token 77; the host answers with a snapshot whose
        // first array holds the stage token at index 1.
        Receive(2, REQUEST, new[] { 3, 0, 77, RunManager.instance.levelsCompleted, 1 });
        return ((int[])Snapshot[0])[1];
    }

    /// <summary>A client's ready token, from its last stage request.</summary>
    protected int ReadyToken => sent.Select(e => e.content).OfType<int[]>().Last(values => values[1] == 0)[2];

    /// <summary>
    /// The header is version, stage token, revision, mode, ready token; Gnome's record is id 5 and
    /// tier 1, Animal's is id 1001 and tier 2, with four strings for each enemy.
    /// </summary>
    protected static object[] HostSnapshot(int ready, int token = 500, int revision = 0, int mode = 0, int gnome_manual = 2) => new object[]
    {
        new[] { 3, token, revision, mode, ready },
        new[] { 5, 1, 0, gnome_manual, 0, 1001, 2, 3, 0, 1 },
        new[] { "Gnome", "", "Enemy - Gnome", "Gnome", "Animal", "", "Enemy - Animal", "Animal" },
        new int[0],
    };

    /// <summary>
    /// The defaults match the snapshot's token 500 and reporter actor 3, so a call with no options
    /// gives a valid manual confirmation.
    /// </summary>
    protected static string Confirmation(int enemy_id, int count, int actor = 3, int token = 500, bool auto = false, int view = 0) =>
        $"{{\"enemyId\":{enemy_id},\"protocolVersion\":3,\"stageToken\":{token},\"reporterActor\":{actor},\"confirmedCount\":{count},\"countChanged\":true,\"isAutoReport\":{(auto ? "true" : "false")},\"autoReportViewID\":{view},\"reportPlayerName\":\"Carol\"}}";
}
