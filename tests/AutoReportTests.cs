/*
 * Checks the automatic report path from the host's side: which enemies count as seen, how groups
 * and repeats are counted, and which client sightings the host accepts. Every test starts as host
 * in a joined room on a staged level. Enemies are spawned in front of the player (positive z),
 * behind it or far away, time is advanced with Run, and confirmed counts and sent report JSON are
 * read back.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EnemyReport.Tests;

/// <summary>Automatic reports: what counts as seen, groups, and the host's checks of a client's sighting.</summary>
public class AutoReportTests : World
{
    public AutoReportTests()
    {
        StandInGame.JoinRoom(true, "Bob");
        Stage();
    }

    /// <summary>
    /// Each leg is shorter than the time an enemy must stay in view. The enemy is seen for 0.2 s,
    /// hidden behind for 0.3 s, then seen for 0.2 s again, and the count is still 0, so the first
    /// 0.2 s was dropped. Only a further 0.3 s in view confirms it.
    /// </summary>
    [Fact]
    public void One_sighting_is_not_enough_and_losing_sight_starts_again()
    {
        EnemyParent parent = Spawn(animal, 0, 5);
        Run(0.2f);
        parent.transform.position = new Vector3(0, 0, -5);
        Run(0.3f);
        parent.transform.position = new Vector3(0, 0, 5);
        Run(0.2f);
        Assert.Equal(0, Confirmed(1001));
        Run(0.3f);
        Assert.Equal(1, Confirmed(1001));
    }

    [Fact]
    public void Walls_and_distance_block_sight_and_players_do_not()
    {
        // The first wall sits between the player and the huntsman (2004) at z 10. The second wall,
        // tagged Player, lies on the straight line to the slime at (6, 12), which is still seen
        // and counted under its id 3001.
        StandInGame.Wall(new Vector3(0, 0, 8), 1);
        StandInGame.Wall(new Vector3(3, 0, 6), 1, "Player");
        Spawn(huntsman, 0, 10);
        Spawn(slime, 6, 12);
        Spawn(animal, 0, 25);
        Run(1f);
        Assert.Equal(0, Confirmed(2004));
        Assert.Equal(1, Confirmed(3001));
        Assert.Equal(0, Confirmed(1001));
        // One of these animals is behind the player and the other is far to the side; neither may
        // count.
        Spawn(animal, 0, -5);
        Spawn(animal, 30, 5);
        Run(1f);
        Assert.Equal(0, Confirmed(1001));
    }

    [Fact]
    public void Camera_override_hides_enemies_that_do_not_opt_in()
    {
        PlayerAvatar.instance.localCamera.overrideActive = true;
        EnemyParent parent = Spawn(animal, 0, 5);
        Run(1f);
        Assert.Equal(0, Confirmed(1001));
        parent.Enemy.OnScreen.enableOnCameraOverride = true;
        Run(1f);
        Assert.Equal(1, Confirmed(1001));
    }

    [Fact]
    public void Dead_or_despawned_enemies_are_not_reported()
    {
        Spawn(animal, 0, 5).Enemy.Health.dead = true;
        Spawn(huntsman, 1, 5).Enemy.Health.deadImpulse = true;
        Spawn(slime, -1, 5);
        StandInGame.Despawn(slime);
        Run(1f);
        Assert.Empty(Reports);
    }

    [Fact]
    public void A_gnome_group_counts_once_while_a_second_animal_counts_again()
    {
        Spawn(gnomes, 0, 5);
        Spawn(animal, 1, 5);
        Run(1f);
        Spawn(gnomes, 3, 6);
        Spawn(animal, -3, 6);
        Run(1f);
        Assert.Equal(2, Confirmed(5));
        Assert.Equal(2, Reports.Count(json => json.Contains("\"enemyId\":5,")));
        Assert.Equal(2, Confirmed(1001));
    }

    [Fact]
    public void Host_takes_a_client_sighting_between_spawn_and_despawn_once_per_view()
    {
        // The fifth and sixth numbers of a request are times. These are refused: a sighting 1 ms
        // before spawn, a first time 1 ms past the recorded spawn time, and a sighting 1 ms after
        // despawn. A sighting exactly at despawn is taken, and sending it again adds no second
        // report for that view.
        int token = Token();
        int spawn_time = PhotonNetwork.ServerTimestamp;
        int view = Spawn(animal, 0, -5).photonView.ViewID;
        Receive(2, REQUEST, new[] { 3, 2, token, view, spawn_time, spawn_time - 1 });
        Receive(2, REQUEST, new[] { 3, 2, token, view, spawn_time + 1, spawn_time + 10 });
        Run(0.5f);
        StandInGame.Despawn(animal);
        int despawn_time = PhotonNetwork.ServerTimestamp;
        Receive(2, REQUEST, new[] { 3, 2, token, view, spawn_time, despawn_time + 1 });
        Assert.Equal(0, Confirmed(1001));
        Receive(2, REQUEST, new[] { 3, 2, token, view, spawn_time, despawn_time });
        Assert.Equal(1, Confirmed(1001));
        Receive(2, REQUEST, new[] { 3, 2, token, view, spawn_time, despawn_time });
        Assert.Single(Reports, json => json.Contains("\"enemyId\":1001,"));
    }
}
