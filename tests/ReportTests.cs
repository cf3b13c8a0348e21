/*
 * Drives the plug-in's report networking and manual counts through the World helpers, one fresh
 * world per fact. HostTests joins a room as host with Bob and Dave, sends request arrays as if
 * from actors 2 and 3, and reads back the confirmations the host raised. ClientTests joins as the
 * client Carol and feeds in host snapshots, confirmations and mode events, then reads the HUD
 * lines. ManualCountTests runs in single player. Manual() comes before Stage() so that each stage
 * starts in manual mode.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Xunit;

namespace EnemyReport.Tests;

/// <summary>The host's checks of a client's manual request, and the event codes it sends with.</summary>
public class HostTests : World
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so each fact fills this from Token() itself.
    /// </summary>
    int token;

    public HostTests()
    {
        StandInGame.JoinRoom(true, "Bob", "Dave");
        Manual();
        Stage();
    }

    [Fact]
    public void Manual_requests_need_the_version_the_stage_token_and_a_living_player_in_the_room()
    {
        token = Token();
        PlayerAvatar bob = GameDirector.instance.PlayerList.First(avatar => avatar.playerName == "Bob");
        // Request layout is protocol version, kind 1, stage token, enemy id, then the mode the
        // client saw; version 2 is refused here, and the wrong token on the next line is refused
        // too.
        Receive(2, REQUEST, new[] { 2, 1, token, 5, 0 });
        Receive(2, REQUEST, new[] { 3, 1, token + 1, 5, 0 });
        // With actor 3 gone from the room, its otherwise valid request is refused.
        PhotonNetwork.CurrentRoom.Players.Remove(3);
        Receive(3, REQUEST, new[] { 3, 1, token, 5, 0 });
        // Bob sends as actor 2 in this fact, so marking him dead makes the request refused.
        bob.deadSet = true;
        Receive(2, REQUEST, new[] { 3, 1, token, 5, 0 });
        // All four requests so far are refused, so no manual confirmation for enemy 5 exists yet.
        Assert.Equal(0, Confirmed(5, auto: false));
        bob.deadSet = false;
        Receive(2, REQUEST, new[] { 3, 1, token, 5, 0 });
        Assert.Equal(1, Confirmed(5, auto: false));
    }

    [Fact]
    public void A_manual_request_applies_only_if_the_client_saw_manual_mode()
    {
        token = Token();
        Open();
        Assert.True(Click("AUTO REPORT"));
        Assert.Contains("HUD: Auto report enabled by You!", Screen());
        // After the switch to auto, mode values 1 and 2 are refused; only 0, which means the
        // client saw manual mode, is applied.
        Receive(2, REQUEST, new[] { 3, 1, token, 5, 1 });
        Receive(2, REQUEST, new[] { 3, 1, token, 5, 2 });
        Assert.Equal(0, Confirmed(5, auto: false));
        Receive(2, REQUEST, new[] { 3, 1, token, 5, 0 });
        Assert.Equal(1, Confirmed(5, auto: false));
    }

    [Fact]
    public void Peers_without_valid_codes_are_skipped_and_a_failed_send_changes_nothing()
    {
        // The local player holds exactly one custom property, and its byte array is the set of
        // event codes that Receive uses.
        object key = PhotonNetwork.LocalPlayer.CustomProperties.Keys.Single();
        PhotonNetwork.CurrentRoom.Players[2].CustomProperties = new Hashtable();
        // Actor 3 gets a byte array under the same key, and it is logged as having no receive code
        // just like actor 2.
        PhotonNetwork.CurrentRoom.Players[3].CustomProperties = new Hashtable { [key] = new byte[] { 200, 2, 255 } };
        Open();
        Assert.True(Click("Gnome +1"));
        Assert.Empty(sent);
        Assert.Contains("skipped actor 2: no receive code", log.ToString());
        Assert.Contains("skipped actor 3: no receive code", log.ToString());
        // The click still raises the local count to 1 even though nothing was sent.
        Assert.Contains("Gnome : 1", Hud());
        PhotonNetwork.CurrentRoom.Players[2].CustomProperties = PhotonNetwork.LocalPlayer.CustomProperties;
        sendSucceeds = false;
        Assert.True(Click("Gnome +1"));
        // Only actor 2 now has valid codes, so it is the only target; because the send fails, the
        // count stays at 1.
        Assert.Equal(new[] { 2 }, sent.Single().targets);
        Assert.Contains("Gnome : 1", Hud());
    }
}

/// <summary>A client's checks of the host's snapshot, confirmations and mode changes.</summary>
public class ClientTests : World
{
    public ClientTests()
    {
        // Stage() here sends the client's stage request, which ReadyToken reads back.
        StandInGame.JoinRoom(false, "Carol");
        Stage();
    }

    /// <summary>
    /// Stage token 500 matches the default in HostSnapshot, so only the revision and flags decide
    /// whether a mode event applies.
    /// </summary>
    static string Mode(int revision, bool enabled, bool initial = false) =>
        $"{{\"stageToken\":500,\"revision\":{revision},\"enabled\":{(enabled ? "true" : "false")},\"isInitialSync\":{(initial ? "true" : "false")},\"protocolVersion\":3,\"playerName\":\"Host\"}}";

    [Fact]
    public void A_snapshot_applies_once_and_only_with_the_clients_own_ready_token()
    {
        // A ready token that is off by one is refused, so the HUD stays empty.
        Receive(1, MODE, HostSnapshot(ReadyToken + 1));
        Assert.Contains("No Reports.", Hud());
        Receive(1, MODE, HostSnapshot(ReadyToken));
        // The second snapshot, with manual count 7, is ignored; the count stays at 2 from the
        // first one.
        Receive(1, MODE, HostSnapshot(ReadyToken, gnome_manual: 7));
        Assert.Contains("Gnome : 2", Hud());
    }

    [Fact]
    public void A_malformed_snapshot_is_rejected_whole_and_counts_are_clamped()
    {
        object[] duplicate = HostSnapshot(ReadyToken), bad_tier = HostSnapshot(ReadyToken), uneven = HostSnapshot(ReadyToken);
        ((int[])duplicate[1])[5] = 5;
        ((int[])bad_tier[1])[6] = 4;
        // Four strings cover only one of the two records.
        uneven[2] = new[] { "Gnome", "", "", "" };
        foreach (object[] snapshot in new[] { duplicate, bad_tier, uneven }) Receive(1, MODE, snapshot);
        Assert.DoesNotContain("Report stage synchronized", log.ToString());
        // A manual count of 150 is clamped to 99.
        Receive(1, MODE, HostSnapshot(ReadyToken, gnome_manual: 150));
        Assert.Contains("Gnome : 99", Hud());
    }

    [Fact]
    public void Confirmations_from_another_player_or_stage_or_out_of_range_are_ignored()
    {
        Receive(1, MODE, HostSnapshot(ReadyToken));
        // Actor 3 is not the host; the following lines use the wrong stage token, count 100, the
        // auto flag, and an enemy id missing from the snapshot.
        Receive(3, REPORT, Confirmation(5, 3));
        Receive(1, REPORT, Confirmation(5, 3, token: 501));
        Receive(1, REPORT, Confirmation(5, 100));
        Receive(1, REPORT, Confirmation(5, 3, auto: true));
        Receive(1, REPORT, Confirmation(2001, 3));
        Assert.Contains("Gnome : 2", Hud());
        Receive(1, REPORT, Confirmation(5, 3));
        Assert.Contains("Gnome : 3", Hud());
    }

    [Fact]
    public void Mode_events_apply_only_with_a_newer_revision_and_never_as_initial_sync()
    {
        Receive(1, MODE, HostSnapshot(ReadyToken));
        Receive(1, MODE, Mode(1, true));
        Run(0.1f);
        Assert.Contains("HUD: Auto report enabled by Host!", Screen());
        // Revision 1 is not newer, so disabling is ignored, and revision 2 marked as initial sync
        // is ignored too.
        Receive(1, MODE, Mode(1, false));
        Receive(1, MODE, Mode(2, false, initial: true));
        Run(0.1f);
        Assert.Contains("HUD: Auto report enabled by Host!", Screen());
        Receive(1, MODE, Mode(2, false));
        Run(0.1f);
        Assert.Contains("HUD: Auto report disabled by Host!", Screen());
    }
}

/// <summary>Manual counts in single player.</summary>
public class ManualCountTests : World
{
    public ManualCountTests()
    {
        Manual();
        Stage();
    }

    [Fact]
    public void Manual_counts_stop_at_zero_and_at_99()
    {
        Open();
        Assert.False(Click("Gnome -1"));
        // One engine step per click keeps these 99 clicks quicker than Click's 0.2 seconds each.
        for (int click = 0; click < 99; click++)
        {
            Assert.True(StandInGame.Click("Gnome +1"));
            UnityEngine.EngineLoop.Step();
        }
        Assert.False(Click("Gnome +1"));
        Assert.Contains("Popup: <color=orange>99</color>", Screen());
        // The count is written to Tier1.txt under the config folder, which matches Gnome's
        // Difficulty1 setup.
        Assert.Equal("Gnome : 99\n", File.ReadAllText(Path.Combine(config, "EnemyReport", "Tier1.txt")));
    }

    [Fact]
    public void A_sighting_in_manual_mode_is_kept_for_auto_mode_without_a_notice()
    {
        // The animal at (0, 0, 5) is counted in manual mode without a notice on screen, and the
        // count shows once auto mode is on.
        Spawn(animal, 0, 5);
        Run(1f);
        Assert.DoesNotContain("[Animal]", Screen());
        Assert.Contains("No Reports.", Hud());
        Open();
        Assert.True(Click("AUTO REPORT"));
        Assert.Contains("Animal : 1", Hud());
    }
}
