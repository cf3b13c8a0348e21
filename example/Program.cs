// The host's part: builds the stand-in game with a few enemy setups, loads the plug-in as BepInEx
// does, then reads commands from standard input, one a line (the README lists them). It prints
// each event that the plug-in sends; the stand-ins print each log line.
using System.Reflection;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

// With no argument, config files go to a temporary folder named with the process id, so two runs
// at once never share settings; a first argument names the folder instead.
string config = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "EnemyReport-example-" + Environment.ProcessId);
Console.WriteLine($"Config folder: {config}");
// Must run before the setups are built: CreateEnemySetup puts each prefab under the asset root
// that Reset makes and writes the English name into the string table that Reset clears.
StandInGame.Reset(config);
// Keys are the names that commands use, in any case ("spawn gnome"), and can differ from the setup
// name ("Huntsman" builds "Enemy - Hunter"); Gnome's setup spawns three copies, and Slime is found
// as a registered network prefab rather than in Resources.
Dictionary<string, EnemySetup> setups = new(StringComparer.OrdinalIgnoreCase)
{
    ["Gnome"] = StandInGame.CreateEnemySetup("Gnome", EnemyParent.Difficulty.Difficulty1, "Gnome", 5f, count: 3),
    ["Animal"] = StandInGame.CreateEnemySetup("Animal", EnemyParent.Difficulty.Difficulty2, "Animal", 9f),
    ["Huntsman"] = StandInGame.CreateEnemySetup("Hunter", EnemyParent.Difficulty.Difficulty3, "Huntsman", 12f),
    ["Slime"] = StandInGame.CreateEnemySetup("Slime", EnemyParent.Difficulty.Difficulty2, "Slime", 20f, registered: true),
};
// Nothing is sent: each raised event is only printed, addressed to the listed actors when the
// options name any, else to the receiver group, and true is returned so the plug-in sees success.
PhotonNetwork.EventRaised = (code, content, options) =>
{
    string target = options.TargetActors != null ? "actor " + string.Join(",", options.TargetActors) : options.Receivers.ToString();
    Console.WriteLine($"[event] code {code} to {target}: {Describe(content)}");
    return true;
};
// The hook is set first so that events raised while the plug-in loads are printed too.
Chainloader.LoadPlugins(Assembly.Load("EnemyReport"));

// Order matters: "recv" picks the event code at the same position in the published code array, so
// that array must hold the codes in the order report, request, mode; an unknown name gives index
// -1 and a bad command.
string[] events = { "report", "request", "mode" };
for (string line; (line = Console.ReadLine()) != null;)
{
    line = line.Trim();
    // Blank lines and lines starting with '#' are skipped without being echoed.
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string rest = string.Join(' ', words.Skip(1));
    // Parsed with the invariant culture, so "2.5" means two and a half on any machine locale; a
    // missing word throws IndexOutOfRangeException, which is reported as a bad command.
    float Number(int index) => float.Parse(words[index], System.Globalization.CultureInfo.InvariantCulture);
    try
    {
        switch (words[0])
        {
            // Level numbers are one-based: "level 3" loads a level with levelsCompleted 2, while
            // the lobby and shop keep the current count.
            case "level": StandInGame.LoadLevel(RunManager.LevelKind.Level, (int)Number(1) - 1, setups.Values.ToArray()); break;
            case "lobby": StandInGame.LoadLevel(RunManager.LevelKind.Lobby, RunManager.instance.levelsCompleted, setups.Values.ToArray()); break;
            case "shop": StandInGame.LoadLevel(RunManager.LevelKind.Shop, RunManager.instance.levelsCompleted, setups.Values.ToArray()); break;
            // "spawn Gnome 4 -2" places the setup at x 4, z -2 on the ground plane (y 0).
            case "spawn": StandInGame.Spawn(setups[words[1]], new Vector3(Number(2), 0, Number(3))); break;
            case "despawn": StandInGame.Despawn(setups[words[1]]); break;
            case "wall": StandInGame.Wall(new Vector3(Number(1), 0, Number(2)), Number(3)); break;
            // One engine step follows, so the plug-in sees the key in that frame.
            case "key": EngineLoop.Press(Enum.Parse<KeyCode>(words[1], true)); EngineLoop.Step(); break;
            case "click": Console.WriteLine(StandInGame.Click(rest) ? $"clicked {rest}" : $"nothing to click: {rest}"); EngineLoop.Step(); break;
            case "wait": EngineLoop.Run(Number(1)); break;
            case "map": Map.Instance.Active = words[1] == "on"; break;
            case "maptool": MapToolController.instance.Active = words[1] == "on"; break;
            case "menu": if (words[1] == "on") MenuManager.instance.OpenEscapeMenu(); else MenuManager.instance.CloseEscapeMenu(); break;
            case "strength": StatsManager.instance.playerUpgradeStrength[PlayerController.instance.playerSteamID] = (int)Number(1); break;
            case "die": PlayerAvatar.instance.playerHealth.health = 0; PlayerAvatar.instance.deadSet = true; break;
            // Any second word other than "host" joins as a client; the remaining words name the
            // other players.
            case "room": StandInGame.JoinRoom(words[1] == "host", words.Skip(2).ToArray()); break;
            case "recv":
                // The codes are the first byte array among the local player's properties; before
                // any room LocalPlayer is null and the message says so.
                byte[] codes = PhotonNetwork.LocalPlayer?.CustomProperties.Values.OfType<byte[]>().FirstOrDefault() ?? throw new InvalidOperationException("no room, or no event codes published yet");
                // "recv 3 report 1,2" delivers a report from actor 3 with the payload int[] {1,
                // 2}.
                PhotonNetwork.DeliverEvent(new EventData { Code = codes[Array.IndexOf(events, words[2])], Sender = (int)Number(1), CustomData = Parse(string.Join(' ', words.Skip(3))) });
                break;
            case "screen": foreach (string shown in StandInGame.Screen()) Console.WriteLine("  " + shown); break;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }
    catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or KeyNotFoundException or ArgumentException or InvalidOperationException)
    {
        // Only these exception kinds are reported here; any other ends the program.
        Console.WriteLine($"bad command: {line} ({exception.Message})");
    }
}

// Nested object arrays join with ';' and their inner arrays with ',', so the event content
// object[] {int[] {1, 2}, string[] {"a"}} prints as "1,2;a".
static string Describe(object content) => content switch
{
    int[] numbers => string.Join(",", numbers),
    string[] texts => string.Join(",", texts),
    object[] parts => string.Join(";", parts.Select(Describe)),
    _ => content?.ToString(),
};

// Integers, a JSON text, or a stage snapshot written as its four lists separated by ';'.
static object Parse(string payload)
{
    // An empty list gives an empty array instead of failing in int.Parse on "".
    static int[] Numbers(string text) => text.Length == 0 ? Array.Empty<int>() : text.Split(',').Select(int.Parse).ToArray();
    // A payload starting with '{' is passed on untouched as a string.
    if (payload.StartsWith('{')) return payload;
    string[] lists = payload.Split(';');
    // "1,2" gives int[] {1, 2}; "1;2;a,b;3" gives the four lists int[] {1}, int[] {2}, string[]
    // {"a", "b"}, int[] {3}; two or three parts throw IndexOutOfRangeException, reported as a bad
    // command.
    return lists.Length == 1 ? Numbers(lists[0]) : new object[] { Numbers(lists[0]), Numbers(lists[1]), lists[2].Split(','), Numbers(lists[3]) };
}
