/*
 * Runs each job of the plug-in end to end through the World base: loading and the config file, the
 * level HUD, the popup and its Report, Strength and Spawn tabs, manual and automatic reports with
 * their notices, host and client messages, the catalog and the per-tier report files. Most tests
 * Stage or Load a level, drive frames with Run, Step or Key, press controls with Click, then
 * compare Screen or Hud lines, the log, the config file or the last sent event.
 */
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EnemyReport.Tests;

/// <summary>One test for each job of the plug-in.</summary>
public class JobTests : World
{
    [Fact]
    public void Load_binds_the_config_patches_the_game_and_registers_the_events()
    {
        // Loading writes every setting to the config file with its default value, before any level
        // is staged.
        string saved = File.ReadAllText(Path.Combine(config, "pellatro.EnemyReport.cfg"));
        Assert.Contains("Enemy Report KeyCode Name = R", saved);
        Assert.Contains("Notice Fade Begin Time = 0.5", saved);
        Assert.Contains("Consecutive Notification Display Duration = 1.5", saved);
        Assert.Contains("Auto Report = true", saved);
        Assert.Contains("Loaded EnemyReport V1.6.1", log.ToString());
        StandInGame.JoinRoom(true, "Bob");
        Stage();
        Assert.Contains("Enemy Report", Hud());
        // Single throws unless exactly one byte[] value is among the local player's custom
        // properties.
        byte[] codes = PhotonNetwork.LocalPlayer.CustomProperties.Values.OfType<byte[]>().Single();
        Assert.Equal(3, codes.Distinct().Count());
        Assert.All(codes, code => Assert.InRange(code, 3, 199));
        // Once the plug-in's object is destroyed and a frame has run, a loaded level must show
        // nothing at all.
        UnityEngine.Object.Destroy(plugin.gameObject);
        EngineLoop.Step();
        Load(RunManager.LevelKind.Level, 1);
        Assert.Equal("", Screen());
    }

    [Fact]
    public void Level_hud_shows_at_the_start_and_while_the_map_is_open_and_moves_with_the_map_tool()
    {
        Load(RunManager.LevelKind.Level, 1);
        // At 0.6 s the three HUD lines are on screen. After 4 s more they have left Screen, yet
        // Hud still returns them, so the HUD is hidden, not removed.
        Run(0.6f);
        Assert.Equal("HUD: Enemy Report\nHUD: [R]: Open UI\nHUD: No Reports.", Screen());
        Run(4f);
        Assert.Equal("", Screen());
        Assert.Equal("HUD: Enemy Report\nHUD: [R]: Open UI\nHUD: No Reports.", Hud());
        Vector3 before = LevelUI.instance.transformOffset.localPosition;
        // The map tool moves the HUD's offset within 0.1 s, measured against the position read
        // just before.
        MapToolController.instance.Active = true;
        Run(0.1f);
        Assert.Equal(before.x - 40.4f, LevelUI.instance.transformOffset.localPosition.x, 3);
        Assert.Equal(before.y - 33.3f, LevelUI.instance.transformOffset.localPosition.y, 3);
    }

    [Fact]
    public void Popup_opens_and_closes_by_key_escape_menu_and_death_only_in_a_run()
    {
        // Opening before any stage must not throw.
        Open();
        Assert.DoesNotContain("Exception", log.ToString());
        Stage();
        // While the escape menu is open the key does nothing, and only the menu's Enemy Report
        // button opens the popup.
        MenuManager.instance.OpenEscapeMenu();
        Open();
        Assert.DoesNotContain("Popup", Screen());
        Assert.True(Click("Enemy Report"));
        Assert.Contains("Popup: Enemy Report", Screen());
        Assert.Equal(40f, UnityEngine.Object.FindObjectsOfType<REPOPopupPage>().First().transform.localPosition.x);
        Key(KeyCode.Escape);
        Assert.DoesNotContain("Popup", Screen());
        MenuManager.instance.CloseEscapeMenu();
        EngineLoop.Step();
        Open();
        Assert.Contains("Popup: Enemy Report", Screen());
        // R toggles, so pressing it with the popup open closes it. Health dropping to 0 also
        // closes it on the next frame.
        Key(KeyCode.R);
        Assert.DoesNotContain("Popup", Screen());
        Open();
        PlayerAvatar.instance.playerHealth.health = 0;
        EngineLoop.Step();
        Assert.DoesNotContain("Popup", Screen());
        Load(RunManager.LevelKind.MainMenu, 1);
        Open();
        Assert.DoesNotContain("Popup", Screen());
    }

    [Fact]
    public void Report_tab_lists_the_stage_by_tier_and_name_with_icons_and_the_host_toggle()
    {
        Stage();
        Open();
        // Rows are ordered by tier, then by name within a tier (Animal before Slime in T2), each
        // with a 1x1 icon.
        string[] rows = StandInGame.Screen().Where(line => line.Contains("[icon")).ToArray();
        Assert.Equal(new[] { "Popup: [icon 1x1] [T1] Gnome", "Popup: [icon 1x1] [T2] Animal", "Popup: [icon 1x1] [T2] Slime", "Popup: [icon 1x1] [T3] Huntsman" }, rows);
        Assert.DoesNotContain("Resource not found", log.ToString());
        // For the host, auto report is ON by default and no +1 or -1 buttons show. Turning it off
        // shows one pair for each of the four rows.
        Assert.Contains("Popup: AUTO REPORT\nPopup: ON", Screen());
        Assert.DoesNotContain("+1", Screen());
        Assert.True(Click("AUTO REPORT"));
        Assert.Equal(4, StandInGame.Screen().Count(line => line == "Popup: +1"));
        Assert.Equal(4, StandInGame.Screen().Count(line => line == "Popup: -1"));
    }

    [Fact]
    public void Strength_tab_groups_by_strength_and_marks_what_the_player_can_throw()
    {
        Load(RunManager.LevelKind.Level, 1);
        // Strength upgrades are keyed by the player's Steam id. The value 4 appears in the title,
        // and the group of that same strength is drawn in orange.
        StatsManager.instance.playerUpgradeStrength[PlayerController.instance.playerSteamID] = 4;
        Open();
        Assert.True(Click("Strength"));
        string screen = Screen();
        Assert.Contains("Popup: Strength to Throw (4)", screen);
        // The Impossible group comes first, ahead of every number, and six strength groups are
        // listed in all.
        Assert.StartsWith("Popup: <color=white>Strength: <color=#808080>Impossible</color></color>\nPopup: <color=#00FFFF>[T1] Apex Predator</color> (<color=#808080>Impossible</color>)", screen.Substring(screen.IndexOf("Popup: <color=white>")));
        Assert.Contains("Popup: <color=white>Strength: <color=orange>4</color></color>\nPopup: <color=#00FFFF>[T1] Birthday Boy</color> (<color=orange>4</color>)", screen);
        Assert.Contains("Popup: <color=yellow>[T2] Bowtie</color> (<color=#808080>7</color>)", screen);
        Assert.Equal(6, screen.Split('\n').Count(line => line.Contains("Strength: ")));
    }

    [Fact]
    public void Spawn_tab_shows_the_rows_with_the_current_level_in_orange()
    {
        // Level 4 falls in the 3-5 row, so all four of its cells are orange while the 1-2 row
        // stays gray.
        Load(RunManager.LevelKind.Level, 4);
        Open();
        Assert.True(Click("Spawn"));
        string screen = Screen();
        Assert.Contains("Popup: Enemy Spawn Info (4)", screen);
        Assert.Contains("Popup: <color=#808080>1-2</color>\nPopup: <color=#808080>1</color>\nPopup: <color=#808080>0</color>\nPopup: <color=#808080>1</color>", screen);
        Assert.Contains("Popup: <color=orange>3-5</color>\nPopup: <color=orange>1</color>\nPopup: <color=orange>1</color>\nPopup: <color=orange>1</color>", screen);
        Assert.Contains("Popup: <color=#808080>20-</color>", screen);
    }

    [Fact]
    public void Manual_report_adds_and_cancels_with_notice_info_list_and_count()
    {
        Manual();
        Stage();
        Open();
        // The +1 click shows a notice with an icon, sets the row's count to 1 and adds the enemy
        // to the HUD list. The -1 click undoes all of it with a canceled notice.
        Assert.True(Click("Gnome +1"));
        Assert.Contains("HUD: <color=#00FFFF>[Gnome]</color> reported!", Screen());
        Assert.Contains("HUD: [icon 1x1]", Screen());
        Assert.Contains("Popup: <color=orange>1</color>", Screen());
        Assert.Contains("Gnome : 1", Hud());
        Assert.True(Click("Gnome -1"));
        Assert.Contains("HUD: <color=#00FFFF>[Gnome]</color> report canceled!", Screen());
        Assert.Contains("No Reports.", Hud());
    }

    [Fact]
    public void Auto_report_counts_an_enemy_seen_on_two_checks()
    {
        Stage();
        // An animal at z 5, in front of the player and unblocked, is reported within 0.6 s, in
        // yellow as T2.
        Spawn(animal, 0, 5);
        Run(0.6f);
        Assert.Contains("HUD: <color=yellow>[Animal]</color> reported!", Screen());
        Assert.Contains("<color=yellow>Animal : 1</color>", Hud());
    }

    [Fact]
    public void Switching_auto_report_shows_a_notice_saves_the_config_and_switches_the_counts()
    {
        Stage();
        Spawn(animal, 0, 5);
        Run(4.5f);
        Open();
        // Auto and manual counts are kept apart. Turning auto off shows the manual ones (none
        // yet), and turning it back on brings back Animal : 1. Each switch is also written to the
        // config file.
        Assert.True(Click("AUTO REPORT"));
        Assert.Contains("HUD: Auto report disabled!", Screen());
        Assert.Contains("Auto Report = false", File.ReadAllText(Path.Combine(config, "pellatro.EnemyReport.cfg")));
        Assert.Contains("No Reports.", Hud());
        Assert.True(Click("AUTO REPORT"));
        Assert.Contains("HUD: Auto report enabled!", Screen());
        Assert.Contains("Animal : 1", Hud());
    }

    [Fact]
    public void Host_answers_a_stage_request_and_applies_and_broadcasts_a_client_report()
    {
        StandInGame.JoinRoom(true, "Bob");
        Manual();
        Stage();
        int token = Token();
        Assert.Equal(new[] { 2 }, sent.Last().targets);
        Assert.Equal(new[] { 3, token, 0, 0, 77 }, (int[])Snapshot[0]);
        Assert.Equal(new[] { "Gnome", "Animal", "Slime", "Huntsman" }, ((string[])Snapshot[2]).Where((_, index) => index % 4 == 0));
        // A manual request from actor 2 is laid out as 3, 1, token, enemy id, 0. The host applies
        // it and broadcasts a report carrying the sender's actor, name and the new confirmed
        // count.
        Receive(2, REQUEST, new[] { 3, 1, token, 5, 0 });
        Run(0.6f);
        Assert.Contains("\"enemyId\":5,", Reports.Last());
        Assert.Contains("\"reporterActor\":2,\"confirmedCount\":1,\"countChanged\":true,\"reportPlayerName\":\"Bob\"", Reports.Last());
        Assert.Contains("HUD: <color=#00FFFF>[Gnome]</color> reported by Bob!", Screen());
        int spawn_time = PhotonNetwork.ServerTimestamp;
        // The animal is behind the host and out of its own view, yet the client's timed sighting
        // is accepted and reported as automatic, with that view id.
        EnemyParent behind = Spawn(animal, 0, -5);
        Receive(2, REQUEST, new[] { 3, 2, token, behind.photonView.ViewID, spawn_time, spawn_time + 10 });
        Assert.Contains($"\"enemyId\":1001,\"steamIDshort\":2,\"isAutoReport\":true,\"autoReportViewID\":{behind.photonView.ViewID}", Reports.Last());
    }

    [Fact]
    public void Client_applies_the_host_snapshot_and_confirmations_and_sends_its_requests()
    {
        StandInGame.JoinRoom(false, "Carol");
        Stage();
        // On staging, the client sends its stage request with ReadyToken before any host data has
        // arrived.
        Assert.Equal(new[] { 3, 0, ReadyToken, 1, 1 }, sent.Select(e => e.content).OfType<int[]>().Last());
        // The host snapshot sets the counts directly, giving Gnome : 2, and a confirmation
        // carrying 3 for enemy 5 then sets it to 3.
        Receive(1, MODE, HostSnapshot(ReadyToken));
        Assert.Contains("<color=#00FFFF>Gnome : 2</color>", Hud());
        Receive(1, REPORT, Confirmation(5, 3));
        Run(0.6f);
        Assert.Contains("HUD: <color=#00FFFF>[Gnome]</color> reported by Carol!", Screen());
        Assert.Contains("Gnome : 3", Hud());
        Open();
        // A client has no auto report toggle. Its +1 goes only to actor 1 as a manual request for
        // enemy 1001.
        Assert.DoesNotContain("AUTO REPORT", Screen());
        Assert.True(Click("Animal +1"));
        Assert.Equal(new[] { 3, 1, 500, 1001, 0 }, sent.Last().content);
        Assert.Equal(new[] { 1 }, sent.Last().targets);
    }

    [Fact]
    public void Catalog_reads_the_setups_names_and_strengths_for_the_next_stage_and_the_shop()
    {
        // In the shop the popup lists the setups with their strengths and tier colors: cyan for
        // T1, yellow for T2, red for T3. Enemies outside the setups, such as Apex Predator, are
        // left out.
        Stage(kind: RunManager.LevelKind.Shop);
        Open();
        string screen = Screen();
        Assert.Contains("Popup: <color=#00FFFF>[T1] Gnome</color> (<color=orange>0</color>)", screen);
        Assert.Contains("Popup: <color=yellow>[T2] Animal</color> (<color=#808080>3</color>)", screen);
        Assert.Contains("Popup: <color=red>[T3] Huntsman</color> (<color=#808080>5</color>)", screen);
        Assert.Contains("Popup: <color=yellow>[T2] Slime</color> (<color=#808080>12</color>)", screen);
        Assert.DoesNotContain("Apex Predator", screen);
    }

    [Fact]
    public void Notices_fade_in_hold_and_fade_out_with_the_configured_times_and_queue()
    {
        // Steps until the Animal notice appears. At 0.1 s it is mid fade-in, by 0.6 s it is fully
        // shown, and at 0.85 s it is still on screen. The queued Huntsman notice is up by 1.15 s,
        // then fully shown, and gone 1.4 s later.
        Reload("[General]\nNotice Fade Begin Time = 0.2\nNotice Fade End Time = 0.2\nNotice Wait Time = 1\nConsecutive Notification Display Duration = 0.5\n");
        Stage();
        Spawn(animal, 0, 5);
        Spawn(huntsman, 1, 8);
        for (int frame = 0; frame < 60 && !Screen().Contains("[Animal]"); frame++) EngineLoop.Step();
        Run(0.1f);
        Assert.InRange(Alpha("[Animal]"), 0.3f, 0.7f);
        Run(0.5f);
        Assert.Equal(1f, Alpha("[Animal]"));
        Run(0.25f);
        Assert.Contains("[Animal]", Screen());
        Run(0.3f);
        Assert.Contains("HUD: <color=red>[Huntsman]</color> reported!", Screen());
        Run(0.9f);
        Assert.Equal(1f, Alpha("[Huntsman]"));
        Run(0.5f);
        Assert.DoesNotContain("[Huntsman]", Screen());
    }

    [Fact]
    public void Name_lookup_finds_a_built_in_enemy_by_its_alias_in_the_built_in_table()
    {
        // Spawned and seen mid-level, the Head Grabber setup is counted under the built-in
        // Headgrab type, in yellow as T2.
        EnemySetup head_grabber = StandInGame.CreateEnemySetup("Head Grabber", EnemyParent.Difficulty.Difficulty2, "Headgrab", 9f);
        Load(RunManager.LevelKind.Level, 1);
        Run(4.1f);
        Spawn(head_grabber, 0, 5);
        Run(0.6f);
        Assert.Contains("<color=yellow>Headgrab : 1</color>", Hud());
    }

    [Fact]
    public void Report_files_hold_the_displayed_counts_per_tier_and_the_stage()
    {
        Manual();
        // Stage.txt holds only the stage number, and each TierN.txt holds one Name : count line
        // per enemy of that tier, zeros included. A Gnome report rewrites Tier1.txt only, so
        // Tier2.txt keeps its write time.
        Stage(3);
        string folder = Path.Combine(config, "EnemyReport");
        Assert.Equal("3", File.ReadAllText(Path.Combine(folder, "Stage.txt")));
        Assert.Equal("Animal : 0\nSlime : 0\n", File.ReadAllText(Path.Combine(folder, "Tier2.txt")));
        DateTime tier2_written = File.GetLastWriteTimeUtc(Path.Combine(folder, "Tier2.txt"));
        Open();
        Click("Gnome +1");
        Assert.Equal("Gnome : 1\n", File.ReadAllText(Path.Combine(folder, "Tier1.txt")));
        Assert.Equal(tier2_written, File.GetLastWriteTimeUtc(Path.Combine(folder, "Tier2.txt")));
    }
}
