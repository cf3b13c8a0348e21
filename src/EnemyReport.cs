/*
 * Counts enemy reports per level and shows them on a HUD panel, in a tabbed popup and in text
 * files. In multiplayer the master client is the only authority. Clients send requests to it, and
 * it broadcasts each confirmed count as JSON over Photon events. A client first asks the host for
 * a stage snapshot and only reports once that snapshot gives it a stage token. Auto reports come
 * from a sighting pass in LateUpdate, and manual +1/-1 buttons feed the same confirm path. In the
 * background, an async loader builds the enemy catalog from the director's spawn prefabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using BepInEx.Logging;
using UnityEngine.UI;
using System.Linq;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace EnemyReport
{
    /// <summary>
    /// Plugin singleton that owns all report state. Awake patches and binds config.
    /// ResetEnemyReportInfo starts a stage, and Update and LateUpdate drive input, the HUD
    /// animation and the sighting pass.
    /// </summary>
    [BepInPlugin("pellatro.EnemyReport", "EnemyReport", "1.6.1")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    internal sealed class EnemyReport : BaseUnityPlugin
    {
        /// <summary>
        /// Host-only record of one spawn, keyed by view ID and spawn time. OnAutoReportRequest uses
        /// it to judge a client's sighting after the live enemy object has moved on or despawned.
        /// </summary>
        private class AutoReportSpawn
        {
            public int enemyId;
            /// <summary>
            /// Null while the spawn is alive. EndAutoReportEnemy stamps it, and any sighting
            /// timestamped after it is rejected.
            /// </summary>
            public int? despawnTime;
            public AutoReportEnemy target;
        }
        /// <summary>
        /// Local sighting state for one EnemyParent. It is kept per director and cleared by
        /// UpdateAutoReportDirector when the director instance changes.
        /// </summary>
        private class AutoReportEnemy
        {
            /// <summary>
            /// 0 means not resolved yet and is re-resolved by GetAutoReportEnemy. -1 means the
            /// enemy is not in the stage list. Any value of 0 or below is skipped by the sighting
            /// pass.
            /// </summary>
            public int enemyId;
            public int spawnTime;
            /// <summary>
            /// Consecutive sighting passes in which the enemy was visible, capped at
            /// AUTO_REPORT_VISIBLE_COUNT. Any pass without a sighting resets it to 0.
            /// </summary>
            public int visibleCount;
            /// <summary>
            /// Time.time before which no new request or confirmation is tried for this enemy.
            /// </summary>
            public float nextRequestTime;
            public bool reported;
            /// <summary>
            /// Opaque group object, compared only by reference in IsAutoReportGroupReported.
            /// </summary>
            public object spawnGroup;
        }
        /// <summary>
        /// Confirmed report, sent host to clients as JSON and applied locally on the host. enemyId
        /// is signed: a negative value is a manual report being withdrawn for that enemy.
        /// </summary>
        [Serializable]
        public class EnemyReportData
        {
            public int enemyId;
            public int steamIDshort;
            public bool isAutoReport;
            /// <summary>
            /// View ID that ApplyConfirmedReport uses as the per-stage deduplication key for auto
            /// reports.
            /// </summary>
            public int autoReportViewID;
            public int autoReportSpawnTime;
            public int protocolVersion;
            /// <summary>
            /// Must equal the receiver's reportStageToken, or OnEnemyReportEvent drops the report.
            /// This keeps reports from an older stage out.
            /// </summary>
            public int stageToken;
            /// <summary>
            /// Photon actor number of the reporter. IsOwnReport compares it with the local actor to
            /// choose the notice wording.
            /// </summary>
            public int reporterActor;
            /// <summary>
            /// Absolute count after the change, not a delta, so a repeated or reordered report sets
            /// the same value instead of adding again.
            /// </summary>
            public int confirmedCount;
            /// <summary>
            /// False when the count did not move, as for a grouped sighting or a capped count. The
            /// counter is still stored, but no notice is shown.
            /// </summary>
            public bool countChanged;
            public string reportPlayerName = "";
            public string steamID = "";
        }
        /// <summary>
        /// One row of the report table. Manual and auto counts are kept apart. reportCount is
        /// whichever of them the current mode displays, set through SetDisplayedCount.
        /// </summary>
        private class EnemyReportInfo
        {
            public EnemyData.Data data;
            public TextMeshProUGUI txt_ReportCount;
            public UnityEngine.UI.Button plusButton;
            public UnityEngine.UI.Button minusButton;
            public int manualCount;
            public int autoCount;
            /// <summary>
            /// Only SetDisplayedCount writes this, so the row label is refreshed on every change.
            /// </summary>
            public int reportCount { get; private set; }
            public void SetDisplayedCount(int count)
            {
                reportCount = count;
                UpdateText();
            }
            public void UpdateText()
            {
                if (txt_ReportCount != null)
                {
                    // A positive count is shown in orange, for example 3 becomes
                    // "<color=orange>3</color>". Zero stays plain "0".
                    string text = reportCount > 0 ? $"<color=orange>{reportCount}</color>" : reportCount.ToString();
                    txt_ReportCount.SetText(text);
                }
            }
        }
        /// <summary>
        /// JSON payload for a host mode change. isInitialSync is true only for the copy built
        /// locally from a stage snapshot. Received payloads with it set are ignored.
        /// </summary>
        [Serializable]
        private class AutoReportModeData
        {
            public int stageToken;
            /// <summary>
            /// Increases by one per mode flip. Revision parity lets the host work out which mode a
            /// client saw, in OnReportRequest.
            /// </summary>
            public int revision;
            public bool enabled;
            public bool isInitialSync;
            public int protocolVersion = REPORT_PROTOCOL_VERSION;
            public string playerName = "";
        }
        /// <summary>
        /// HUD notice phases, chained by Update: Begin fades in, Loop holds, End fades out and then
        /// takes the next queued notice, and None is idle.
        /// </summary>
        private enum EnemyReportAnimation
        {
            None,
            Begin,
            Loop,
            End,
        }
        /// <summary>
        /// Carried as the second int of every request array sent to the host.
        /// </summary>
        private enum ReportRequest
        {
            StageReady,
            Manual,
            Auto,
        }
        private enum Tab
        {
            None,
            Report,
            Strength,
            Spawn,
        }
        // --- Auto Report Feature ---
        const float AUTO_REPORT_INTERVAL = 0.25f;
        /// <summary>
        /// An enemy has to be visible on two consecutive passes, which run about 0.25 s apart,
        /// before a report is attempted.
        /// </summary>
        const int AUTO_REPORT_VISIBLE_COUNT = 2;
        /// <summary>
        /// Minimum gap between repeated report attempts for the same enemy while it stays visible.
        /// </summary>
        const float AUTO_REPORT_RETRY_INTERVAL = 1f;
        const BindingFlags ON_SCREEN_FIELDS = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Fields of EnemyOnScreen read by reflection. If one is not found, its FieldInfo is null
        /// and IsAutoReportEnemyVisible falls back to a default through the ?. calls.
        /// </summary>
        static readonly FieldInfo onScreenMaxDistance = typeof(EnemyOnScreen).GetField("maxDistance", ON_SCREEN_FIELDS);
        static readonly FieldInfo onScreenCameraOverride = typeof(EnemyOnScreen).GetField("enableOnCameraOverride", ON_SCREEN_FIELDS);
        static readonly FieldInfo onScreenPoints = typeof(EnemyOnScreen).GetField("points", ON_SCREEN_FIELDS);
        static readonly FieldInfo onScreenPaddingWidth = typeof(EnemyOnScreen).GetField("paddingWidth", ON_SCREEN_FIELDS);
        static readonly FieldInfo onScreenPaddingHeight = typeof(EnemyOnScreen).GetField("paddingHeight", ON_SCREEN_FIELDS);
        ConfigEntry<bool> autoReportEnabled;
        NetworkedEvent onReportRequestEvent;
        Dictionary<EnemyParent, AutoReportEnemy> autoReportEnemies = new();
        /// <summary>
        /// Host-only spawn records keyed by (view ID, spawn time). They are cleared with the stage
        /// in ResetReportStage.
        /// </summary>
        readonly Dictionary<(int viewId, int spawnTime), AutoReportSpawn> knownAutoReportSpawns = new();
        /// <summary>
        /// Set of auto-reported targets for this stage. The Register and Has helpers always key it
        /// with spawn time 0, so each view ID is auto-reported at most once per stage.
        /// </summary>
        readonly HashSet<(int viewId, int spawnTime)> reportedAutoReportSpawns = new();
        /// <summary>
        /// Director instance that autoReportEnemies belongs to.
        /// </summary>
        EnemyDirector autoReportDirector;
        GameDirector autoReportLevel;
        /// <summary>
        /// Time.time at which the next sighting pass may run. 0 doubles as the "sightings already
        /// reset" marker in ResetAutoReportSightings.
        /// </summary>
        float autoReportCheckTime;
        REPOToggle autoReportToggle;
        /// <summary>
        /// First element of every request array and checked on every received payload. Peers with a
        /// different value are ignored.
        /// </summary>
        const int REPORT_PROTOCOL_VERSION = 3;
        const int MAX_REPORT_COUNT = 99;
        /// <summary>
        /// Player custom property key. Each peer publishes its three receive event codes under it
        /// as a byte array of length three.
        /// </summary>
        const string REPORT_EVENTS_PROPERTY = "pellatro.EnemyReport.Events.v3.LevelReports";
        /// <summary>
        /// Index of each event code inside the published byte array.
        /// </summary>
        const int CONFIRMED_EVENT = 0;
        const int REQUEST_EVENT = 1;
        const int MODE_EVENT = 2;
        /// <summary>
        /// Ints per enemy in a stage snapshot: id, tier, strength, manual count, auto count.
        /// </summary>
        const int STAGE_ENEMY_VALUES = 5;
        /// <summary>
        /// Strings per enemy in a stage snapshot: English name, resource path, prefab name,
        /// internal name.
        /// </summary>
        const int STAGE_ENEMY_NAMES = 4;
        NetworkedEvent onAutoReportModeEvent;
        /// <summary>
        /// Room in which the stage was reset. HasReportStage requires the current room to be this
        /// same object, so leaving or rejoining disables reporting until the next reset.
        /// </summary>
        Room reportStageRoom;
        /// <summary>
        /// Host: the server timestamp at reset, or 0 in singleplayer. Client: null until a valid
        /// snapshot arrives. While it is null, no report can be requested or confirmed.
        /// </summary>
        int? reportStageToken;
        /// <summary>
        /// Client nonce sent with StageReady and echoed back in the snapshot, so that a snapshot
        /// answering an older request is rejected.
        /// </summary>
        int reportStageReadyToken;
        /// <summary>
        /// Unscaled-time throttle, so stage requests and event-code publishing run at most once per
        /// second.
        /// </summary>
        float nextReportStageReadyTime;
        bool autoReportMode;
        int autoReportModeRevision;
        /// <summary>
        /// True while a mode-change notice is on screen, so that the player's own manual report
        /// does not cut it short.
        /// </summary>
        bool showingModeNotice;
        /// <summary>
        /// Drops all sighting records once the scene has a new EnemyDirector, because EnemyParent
        /// keys from the old scene are stale. Most entry points call this first.
        /// </summary>
        void UpdateAutoReportDirector()
        {
            if (ReferenceEquals(autoReportDirector, EnemyDirector.instance)) return;
            autoReportDirector = EnemyDirector.instance;
            autoReportEnemies.Clear();
        }
        /// <summary>
        /// Clears sighting streaks and reported flags, then records the current GameDirector.
        /// IsAutoReportLevel only passes while that same instance is active.
        /// </summary>
        void ResetAutoReportLevel()
        {
            UpdateAutoReportDirector();
            ResetAutoReportSightings();
            foreach (AutoReportEnemy info in autoReportEnemies.Values)
                info.reported = false;
            autoReportLevel = GameDirector.instance;
        }
        /// <summary>
        /// Returns early when already reset, so the per-frame calls made while no stage exists skip
        /// the loop. Setting the timer to 0 also lets the next pass run at once.
        /// </summary>
        void ResetAutoReportSightings()
        {
            if (autoReportCheckTime == 0) return;
            autoReportCheckTime = 0;
            foreach (AutoReportEnemy info in autoReportEnemies.Values)
            {
                info.visibleCount = 0;
                info.nextRequestTime = 0;
            }
        }
        /// <summary>
        /// Lazily creates the record. A record whose id was zeroed by a catalog change is
        /// re-resolved here. A -1 id stays as it is.
        /// </summary>
        AutoReportEnemy GetAutoReportEnemy(EnemyParent parent)
        {
            if (!autoReportEnemies.TryGetValue(parent, out AutoReportEnemy info)) autoReportEnemies.Add(parent, info = new AutoReportEnemy { enemyId = GetStageEnemyId(parent) });
            else if (info.enemyId == 0) info.enemyId = GetStageEnemyId(parent);
            return info;
        }
        /// <summary>
        /// Marks a new spawn of the enemy. spawnTime has to be set before TrackAutoReportSpawn
        /// because it is part of the spawn key. The streak is cleared so the new spawn must be seen
        /// again.
        /// </summary>
        public void ResetAutoReportEnemy(EnemyParent parent, int spawn_time)
        {
            UpdateAutoReportDirector();
            AutoReportEnemy info = GetAutoReportEnemy(parent);
            info.spawnTime = spawn_time;
            TrackAutoReportSpawn(parent, info);
            info.visibleCount = 0;
            info.nextRequestTime = 0;
        }
        internal void RememberAutoReportSpawnGroup(EnemyParent parent, object group)
        {
            UpdateAutoReportDirector();
            GetAutoReportEnemy(parent).spawnGroup = group;
        }
        /// <summary>
        /// Only positive view IDs can match, so this returns false in singleplayer, where view IDs
        /// are 0.
        /// </summary>
        bool HasAutoReportTarget(int view_id)
        {
            return view_id > 0 && reportedAutoReportSpawns.Contains((view_id, 0));
        }
        /// <summary>
        /// Returns true for view IDs of 0 or below, so singleplayer reports always apply. A
        /// duplicate Add returns false, and ApplyConfirmedReport then drops the report.
        /// </summary>
        bool RegisterAutoReportTarget(int view_id)
        {
            return view_id <= 0 || reportedAutoReportSpawns.Add((view_id, 0));
        }
        /// <summary>
        /// Grouping applies only to enemy ids 5 and 1002. For those, another record with the same
        /// id and the same group object that is already reported makes this sighting count as that
        /// same report.
        /// </summary>
        bool IsAutoReportGroupReported(object group, int enemy_id)
        {
            if (group is null || !(enemy_id == 5 || enemy_id == 1002)) return false;
            foreach (AutoReportEnemy info in autoReportEnemies.Values)
                if (info.reported && info.enemyId == enemy_id && ReferenceEquals(info.spawnGroup, group)) return true;
            return false;
        }
        /// <summary>
        /// Host-only in multiplayer. Stamps the despawn time on the spawn record, creating the
        /// record if needed, so later client sightings can be checked against it.
        /// </summary>
        public void EndAutoReportEnemy(EnemyParent parent, int despawn_time)
        {
            if (!SemiFunc.IsMultiplayer() || !IsReportHost()) return;
            UpdateAutoReportDirector();
            if (TrackAutoReportSpawn(parent, GetAutoReportEnemy(parent)) is { } spawn) spawn.despawnTime = despawn_time;
        }
        /// <summary>
        /// Returns null unless this is the multiplayer host and the enemy has a resolved id and a
        /// valid view. An existing record is reused, so the first enemyId and target stay attached
        /// to that key.
        /// </summary>
        AutoReportSpawn TrackAutoReportSpawn(EnemyParent parent, AutoReportEnemy info)
        {
            if (!SemiFunc.IsMultiplayer() || !IsReportHost() || info.enemyId <= 0 || parent.photonView == null || parent.photonView.ViewID <= 0) return null;
            (int viewId, int spawnTime) key = (parent.photonView.ViewID, info.spawnTime);
            if (!knownAutoReportSpawns.TryGetValue(key, out AutoReportSpawn spawn)) knownAutoReportSpawns.Add(key, spawn = new AutoReportSpawn { enemyId = info.enemyId, target = info });
            return spawn;
        }
        /// <summary>
        /// Every singleton has to be the same instance recorded at the last reset, with the game in
        /// its Main state, before sightings or reports are processed.
        /// </summary>
        bool IsAutoReportLevel()
        {
            return autoReportLevel != null
                && autoReportLevel == GameDirector.instance
                && autoReportLevel.currentState == GameDirector.gameState.Main
                && autoReportDirector != null
                && autoReportDirector == EnemyDirector.instance
                && RunManager.instance != null
                && GameManager.instance != null
                && SemiFunc.RunIsLevel();
        }
        /// <summary>
        /// An enemy without a Health component counts as alive. It also has to be set up, spawned
        /// and enabled.
        /// </summary>
        bool IsAutoReportEnemyActive(EnemyParent parent)
        {
            if (!parent.SetupDone || !parent.Spawned) return false;
            Enemy enemy = parent.Enemy;
            return enemy != null && enemy.isActiveAndEnabled && (enemy.Health == null || (!enemy.Health.dead && !enemy.Health.deadImpulse));
        }
        void LateUpdate()
        {
            CheckAutoReports();
        }
        /// <summary>
        /// Per-frame sighting pass. It syncs the toggle, checks stage and player, throttles to
        /// AUTO_REPORT_INTERVAL, and then walks spawned enemies. The host confirms directly, and a
        /// client sends an Auto request. The early returns each reset streaks, so a sighting has to
        /// start over after any interruption.
        /// </summary>
        void CheckAutoReports()
        {
            UpdateAutoReportDirector();
            // Mirrors mode changes that arrived from the host or a snapshot onto the host's
            // toggle, if one is shown.
            if (autoReportToggle != null && autoReportToggle.state != autoReportMode)
                autoReportToggle.SetState(autoReportMode, false);
            if (!HasReportStage())
            {
                ResetAutoReportSightings();
                return;
            }
            // Runs before the token check so that a client without a token keeps asking the host
            // for the stage.
            RequestReportStage();
            if (reportStageToken is null) return;
            PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
            Camera visualCamera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
            // Sightings need a living local player and a full active camera chain. Otherwise
            // streaks are cleared.
            if (player == null || player.deadSet || player.isDisabled || player.playerHealth == null || player.playerHealth.health <= 0 || player.localCamera == null || CameraPosition.instance == null || visualCamera == null || !visualCamera.gameObject.activeInHierarchy || RenderTextureMain.instance == null)
            {
                ResetAutoReportSightings();
                return;
            }
            float time = Time.time;
            if (time < autoReportCheckTime) return;
            autoReportCheckTime = time + AUTO_REPORT_INTERVAL;
            bool multiplayer = SemiFunc.IsMultiplayer();
            if (multiplayer && !PhotonNetwork.InRoom) return;
            // Singleplayer counts as host, so it confirms locally with view ID 0.
            bool host = !multiplayer || PhotonNetwork.IsMasterClient;
            foreach (EnemyParent parent in autoReportDirector.enemiesSpawned)
            {
                if (parent == null) continue;
                AutoReportEnemy info = GetAutoReportEnemy(parent);
                if (info.reported || info.enemyId <= 0) continue;
                int viewId = multiplayer && parent.photonView != null ? parent.photonView.ViewID : 0;
                if (multiplayer && viewId <= 0) continue;
                // Already reported by anyone this stage, or, on the host, covered by a reported
                // group mate. The enemy is marked so later passes skip it.
                if (HasAutoReportTarget(viewId) || (host && IsAutoReportGroupReported(info.spawnGroup, info.enemyId)))
                {
                    info.reported = true;
                    continue;
                }
                // Any pass where the enemy is inactive or unseen breaks the streak, which enforces
                // consecutive sightings.
                if (!IsAutoReportEnemyActive(parent) || !IsAutoReportEnemyVisible(parent.Enemy, player.localCamera))
                {
                    info.visibleCount = 0;
                    continue;
                }
                // Example: the first visible pass gives 1 and continues. The next pass about 0.25
                // s later gives 2 and tries a report. While the enemy stays visible the count
                // holds at 2 and attempts repeat at most every 1 s.
                if (info.visibleCount < AUTO_REPORT_VISIBLE_COUNT) info.visibleCount++;
                if (info.visibleCount < AUTO_REPORT_VISIBLE_COUNT || time < info.nextRequestTime) continue;
                // Set before the attempt, so a failed confirmation or a lost request is retried
                // after the interval instead of every pass.
                info.nextRequestTime = time + AUTO_REPORT_RETRY_INTERVAL;
                if (host)
                {
                    TrackAutoReportSpawn(parent, info);
                    // reported becomes true only if confirmation succeeded, so a failed send is
                    // retried on a later pass.
                    info.reported = ConfirmAutoReport(info.enemyId, viewId, info.spawnTime, player, multiplayer ? PhotonNetwork.LocalPlayer?.ActorNumber ?? 0 : 0, info);
                    continue;
                }
                // Request layout: version, Auto, stage token, view ID, spawn time, sighting
                // timestamp. The host checks the timestamp against the stage token, the spawn time
                // and the despawn time.
                SendReportRequest(new[] { REPORT_PROTOCOL_VERSION, (int)ReportRequest.Auto, reportStageToken.Value, viewId, info.spawnTime, PhotonNetwork.ServerTimestamp });
            }
        }
        /// <summary>
        /// Under a camera override, the enemy has to opt in through enableOnCameraOverride. Missing
        /// fields default to 20 m and 0.1 padding. Any one visible point counts, and without points
        /// the center or root transform is tested.
        /// </summary>
        bool IsAutoReportEnemyVisible(Enemy enemy, PlayerLocalCamera camera)
        {
            EnemyOnScreen onScreen = enemy.OnScreen;
            if (camera.GetOverrideActive() && (onScreen == null || onScreenCameraOverride?.GetValue(onScreen) is not bool active || !active)) return false;
            float maxDistance = onScreen != null && onScreenMaxDistance?.GetValue(onScreen) is float distance ? distance : 20f;
            float paddingWidth = onScreen != null && onScreenPaddingWidth?.GetValue(onScreen) is float width ? width : 0.1f;
            float paddingHeight = onScreen != null && onScreenPaddingHeight?.GetValue(onScreen) is float height ? height : 0.1f;
            Vector3 cameraPosition = camera.transform.position;
            if (onScreen != null && onScreenPoints?.GetValue(onScreen) is Transform[] points && points.Length > 0)
            {
                foreach (Transform point in points)
                    if (point != null && IsAutoReportPointVisible(point.position, cameraPosition, enemy.VisionMask, maxDistance, paddingWidth, paddingHeight)) return true;
                return false;
            }
            Transform center = enemy.CenterTransform != null ? enemy.CenterTransform : enemy.transform;
            return IsAutoReportPointVisible(center.position, cameraPosition, enemy.VisionMask, maxDistance, paddingWidth, paddingHeight);
        }
        /// <summary>
        /// Needs the point within maxDistance and inside the padded screen area. It then casts from
        /// the enemy toward the camera for at most 12 m, and a hit on a player-tagged or
        /// PlayerTumble object still counts as clear. Example: at 15 m only the first 12 m are
        /// tested.
        /// </summary>
        static bool IsAutoReportPointVisible(Vector3 point, Vector3 cameraPosition, int mask, float maxDistance, float paddingWidth, float paddingHeight)
        {
            float distance = Vector3.Distance(point, cameraPosition);
            if (distance > maxDistance || !SemiFunc.OnScreen(point, paddingWidth, paddingHeight)) return false;
            return !Physics.Raycast(point, cameraPosition - point, out RaycastHit hit, Mathf.Min(distance, 12f), mask) || hit.transform.CompareTag("Player") || hit.transform.GetComponent<PlayerTumble>() != null;
        }
        EnemyParent FindAutoReportEnemy(int view_id)
        {
            PhotonView view = PhotonView.Find(view_id);
            return view != null ? view.GetComponent<EnemyParent>() : null;
        }
        /// <summary>
        /// Host handling of a client's auto sighting. Timestamps are compared by subtraction, so
        /// ordering holds across int wrap-around. A sighting before the stage token or before the
        /// spawn is rejected. Spawn time 0 skips the spawn check.
        /// </summary>
        void OnAutoReportRequest(int view_id, int spawn_time, int sighting_time, PlayerAvatar player, int actor)
        {
            if (view_id <= 0 || sighting_time - reportStageToken.Value < 0 || (spawn_time != 0 && sighting_time - spawn_time < 0)) return;
            (int viewId, int spawnTime) key = (view_id, spawn_time);
            if (HasAutoReportTarget(view_id)) return;
            // An unknown spawn is accepted only if the live enemy behind the view is spawned,
            // active and still on the same spawn time as claimed.
            if (!knownAutoReportSpawns.TryGetValue(key, out AutoReportSpawn spawn))
            {
                EnemyParent parent = FindAutoReportEnemy(view_id);
                if (parent == null || !autoReportDirector.enemiesSpawned.Contains(parent) || !IsAutoReportEnemyActive(parent)) return;
                AutoReportEnemy current = GetAutoReportEnemy(parent);
                if (current.spawnTime != spawn_time) return;
                spawn = TrackAutoReportSpawn(parent, current);
            }
            // Example: despawn at 5000 and sighting at 5200 gives 200 > 0, so it is rejected. A
            // sighting at 4990 passes.
            if (spawn is null || (spawn.despawnTime is int despawn_time && sighting_time - despawn_time > 0)) return;
            ConfirmAutoReport(spawn.enemyId, view_id, spawn_time, player, actor, spawn.target);
        }
        /// <summary>
        /// Returns true when the target is already reported. Returns false when the id has no row
        /// or sending failed, which leaves target unmarked so it is retried.
        /// </summary>
        bool ConfirmAutoReport(int enemy_id, int view_id, int spawn_time, PlayerAvatar player, int actor, AutoReportEnemy target)
        {
            if (HasAutoReportTarget(view_id)) return true;
            if (!enemyCountTable.TryGetValue(enemy_id, out EnemyReportInfo info)) return false;
            bool group_reported = IsAutoReportGroupReported(target?.spawnGroup, enemy_id);
            // Example: autoCount 4 confirms 5. At 99, min(100, 99) stays 99, so countChanged is
            // false. A grouped sighting also keeps the old count.
            int confirmed = group_reported ? info.autoCount : Mathf.Min(info.autoCount + 1, MAX_REPORT_COUNT);
            if (!ConfirmReport(new EnemyReportData { enemyId = enemy_id, reportPlayerName = player.playerName, steamID = player.steamID, steamIDshort = player.steamIDshort, reporterActor = actor, isAutoReport = true, autoReportViewID = view_id, autoReportSpawnTime = spawn_time, confirmedCount = confirmed, countChanged = confirmed != info.autoCount})) return false;
            if (target != null) target.reported = true;
            return true;
        }
        /// <summary>
        /// Singleplayer is always host. In multiplayer, only the master client inside a room is
        /// host.
        /// </summary>
        bool IsReportHost()
        {
            return !SemiFunc.IsMultiplayer() || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);
        }
        /// <summary>
        /// Multiplayer also requires the same room object in which ResetReportStage ran.
        /// </summary>
        bool HasReportStage()
        {
            return IsAutoReportLevel() && (!SemiFunc.IsMultiplayer() || (PhotonNetwork.InRoom && ReferenceEquals(reportStageRoom, PhotonNetwork.CurrentRoom)));
        }
        /// <summary>
        /// Starts a new stage: new host token, new client nonce, mode from config on the host only,
        /// and cleared deduplication sets. Clients stay token-less until ApplyReportStage.
        /// </summary>
        void ResetReportStage()
        {
            reportStageRoom = SemiFunc.IsMultiplayer() ? PhotonNetwork.CurrentRoom : null;
            reportStageToken = IsReportHost() ? (SemiFunc.IsMultiplayer() ? PhotonNetwork.ServerTimestamp : 0) : (int?)null;
            reportStageReadyToken = SemiFunc.IsMultiplayer() ? PhotonNetwork.ServerTimestamp : 0;
            nextReportStageReadyTime = 0;
            // Clients start with manual mode. The host's mode arrives with the snapshot.
            autoReportMode = IsReportHost() && (autoReportEnabled?.Value ?? false);
            autoReportModeRevision = 0;
            showingModeNotice = false;
            knownAutoReportSpawns.Clear();
            reportedAutoReportSpawns.Clear();
        }
        /// <summary>
        /// Level generator view ID. Host and client compare it to check that they are on the same
        /// generated level.
        /// </summary>
        int GetReportLevelViewID()
        {
            LevelGenerator generator = LevelGenerator.Instance;
            return generator != null && generator.PhotonView != null ? generator.PhotonView.ViewID : 0;
        }
        /// <summary>
        /// Runs at most once per second, multiplayer only. It republishes this peer's event codes,
        /// then a client without a token sends StageReady with its nonce, levels completed and
        /// level view ID.
        /// </summary>
        void RequestReportStage()
        {
            if (!SemiFunc.IsMultiplayer() || Time.unscaledTime < nextReportStageReadyTime) return;
            nextReportStageReadyTime = Time.unscaledTime + 1f;
            PublishReportEventCodes();
            if (IsReportHost() || reportStageToken.HasValue) return;
            int level_view_id = GetReportLevelViewID();
            if (level_view_id <= 0) return;
            SendReportRequest(new[] { REPORT_PROTOCOL_VERSION, (int)ReportRequest.StageReady, reportStageReadyToken, RunManager.instance.levelsCompleted, level_view_id });
        }
        /// <summary>
        /// Each peer advertises the codes it listens on. Senders look up the receiver's codes, not
        /// their own. Nothing is published until all three codes are non-zero, and an identical
        /// published array is not re-sent.
        /// </summary>
        void PublishReportEventCodes()
        {
            byte report_code = onEnemyReportEvent?.EventCode ?? 0;
            byte request_code = onReportRequestEvent?.EventCode ?? 0;
            byte mode_code = onAutoReportModeEvent?.EventCode ?? 0;
            Player local = PhotonNetwork.LocalPlayer;
            if (local == null || report_code == 0 || request_code == 0 || mode_code == 0) return;
            if (local.CustomProperties.TryGetValue(REPORT_EVENTS_PROPERTY, out object published) && published is byte[] codes && codes.Length == 3 && codes[0] == report_code && codes[1] == request_code && codes[2] == mode_code) return;
            ExitGames.Client.Photon.Hashtable properties = new ExitGames.Client.Photon.Hashtable();
            properties[REPORT_EVENTS_PROPERTY] = new[] { report_code, request_code, mode_code };
            if (PhotonNetwork.SetPlayerCustomProperties(properties))
                logger.LogDebug($"Report event codes: report={report_code}, request={request_code}, mode={mode_code}");
        }
        /// <summary>
        /// Returns 0, meaning "cannot send", unless the player published three codes and the chosen
        /// one lies in 3..199.
        /// </summary>
        static byte GetReportEventCode(Player player, int event_index)
        {
            if (player != null && player.CustomProperties.TryGetValue(REPORT_EVENTS_PROPERTY, out object published) && published is byte[] codes && codes.Length == 3 && codes[event_index] >= 3 && codes[event_index] < 200)
                return codes[event_index];
            return 0;
        }
        /// <summary>
        /// Requests go only to the master client, using the master's published request code. If the
        /// master has published nothing, the request is silently dropped.
        /// </summary>
        void SendReportRequest(int[] request)
        {
            Player master = PhotonNetwork.MasterClient;
            byte code = GetReportEventCode(master, REQUEST_EVENT);
            if (master == null || code == 0) return;
            bool sent = PhotonNetwork.RaiseEvent(code, request, new RaiseEventOptions { TargetActors = new[] { master.ActorNumber } }, SendOptions.SendReliable);
            if (request[1] == (int)ReportRequest.StageReady)
                logger.LogDebug($"Report stage request to actor {master.ActorNumber}: code={code}, sent={sent}");
        }
        /// <summary>
        /// Host receiver for client requests. Every request needs a current stage, the matching
        /// protocol version and a sender still in the room. StageReady is checked against level
        /// progress and the level view ID. Manual and Auto also require the current stage token.
        /// </summary>
        void OnReportRequest(EventData data)
        {
            if (!HasReportStage() || !SemiFunc.IsMultiplayer() || !IsReportHost() || reportStageToken is null || data.CustomData is not int[] values || values.Length < 3 || values[0] != REPORT_PROTOCOL_VERSION) return;
            Player sender_player = PhotonNetwork.CurrentRoom?.GetPlayer(data.Sender, false);
            if (sender_player is null) return;
            if (values[1] == (int)ReportRequest.StageReady && values.Length == 5)
            {
                // A snapshot is sent only when the client reports the same completed-level count
                // and the same level generator view as the host.
                if (values[3] == RunManager.instance.levelsCompleted && values[4] > 0 && values[4] == GetReportLevelViewID())
                    SendReportStage(data.Sender, values[2]);
                return;
            }
            if (values[2] != reportStageToken.Value) return;
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender_player);
            if (player == null) return;
            if (values[1] == (int)ReportRequest.Manual && values.Length == 5)
            {
                // values[4] is the revision the client acted under. Negative values, revisions
                // newer than the host's, and dead or disabled players are rejected.
                if (values[4] < 0 || values[4] > autoReportModeRevision || player.deadSet || player.isDisabled) return;
                // Each revision flips the mode once, so odd distance means the client saw the
                // opposite mode. Example: the host is at revision 5 with auto on. A client at 4
                // saw manual and is accepted. A client at 3 saw auto and is rejected.
                bool client_saw_auto = autoReportMode ^ (((autoReportModeRevision - values[4]) & 1) != 0);
                if (!client_saw_auto) ConfirmManualReport(values[3], player, data.Sender);
            }
            else if (values[1] == (int)ReportRequest.Auto && values.Length == 6) OnAutoReportRequest(values[3], values[4], values[5], player, data.Sender);
        }
        /// <summary>
        /// Snapshot layout: [0] holds version, token, revision, mode flag and the echoed nonce. [1]
        /// holds 5 ints per enemy and [2] holds 4 strings per enemy in stage order. [3] holds view
        /// ID and spawn time pairs. Example: 3 enemies give 15 ints and 12 strings.
        /// </summary>
        void SendReportStage(int actor, int ready_token)
        {
            object[] snapshot = { new[] { REPORT_PROTOCOL_VERSION, reportStageToken.Value, autoReportModeRevision, autoReportMode ? 1 : 0, ready_token }, new int[stageEnemyList.Count * STAGE_ENEMY_VALUES], new string[stageEnemyList.Count * STAGE_ENEMY_NAMES], new int[reportedAutoReportSpawns.Count * 2] };
            int[] enemies = snapshot[1] as int[];
            string[] strings = snapshot[2] as string[];
            int[] targets = snapshot[3] as int[];
            int numberIndex = 0, textIndex = 0;
            foreach (EnemyData.Data data in stageEnemyList)
            {
                // SetStageEnemyCatalog builds stageEnemyList and enemyCountTable together, so
                // every listed enemy has a row.
                EnemyReportInfo info = enemyCountTable[data.id];
                enemies[numberIndex++] = data.id;
                enemies[numberIndex++] = data.tier;
                enemies[numberIndex++] = data.strength;
                enemies[numberIndex++] = info.manualCount;
                enemies[numberIndex++] = info.autoCount;
                strings[textIndex++] = data.englishName;
                strings[textIndex++] = data.resourcePath;
                strings[textIndex++] = data.prefabName;
                strings[textIndex++] = data.internalName;
            }
            int targetIndex = 0;
            foreach ((int viewId, int spawnTime) target in reportedAutoReportSpawns)
            {
                targets[targetIndex++] = target.viewId;
                targets[targetIndex++] = target.spawnTime;
            }
            // Snapshots go through the mode event, whose handler tells them apart from mode JSON
            // by payload type.
            TrySendReportEvent(onAutoReportModeEvent, snapshot, new RaiseEventOptions { TargetActors = new[] { actor } });
        }
        /// <summary>
        /// Client-side filter: a current stage, not host, and the sender is the master client.
        /// </summary>
        bool IsReportFromHost(EventData data)
        {
            return HasReportStage() && SemiFunc.IsMultiplayer() && !IsReportHost() && data.Sender == PhotonNetwork.MasterClient?.ActorNumber;
        }
        /// <summary>
        /// Sends with each receiver's own published code. A targeted send goes only to the first
        /// target actor. A broadcast sends to each other peer one by one. Returns true if any send
        /// succeeded or no peer had a code, so a host alone proceeds.
        /// </summary>
        bool TrySendReportEvent(NetworkedEvent report_event, object payload, RaiseEventOptions options)
        {
            Room room = PhotonNetwork.CurrentRoom;
            Player local = PhotonNetwork.LocalPlayer;
            if (report_event == null || report_event.EventCode == 0 || room == null || local == null) return false;
            // Any event other than the report event uses the mode code slot.
            int event_index = ReferenceEquals(report_event, onEnemyReportEvent) ? CONFIRMED_EVENT : MODE_EVENT;
            if (options.TargetActors is { } targets)
            {
                byte target_event = GetReportEventCode(room.GetPlayer(targets[0], false), event_index);
                bool sent = target_event != 0 && PhotonNetwork.RaiseEvent(target_event, payload, options, SendOptions.SendReliable);
                logger.LogDebug($"Report stage snapshot to actor {targets[0]}: code={target_event}, sent={sent}");
                return sent;
            }
            bool had_target = false, sent_any = false;
            foreach (Player target in room.Players.Values)
            {
                if (target.ActorNumber == local.ActorNumber) continue;
                byte target_event = GetReportEventCode(target, event_index);
                if (target_event == 0) { logger.LogDebug($"Report {report_event.Name} skipped actor {target.ActorNumber}: no receive code"); continue; }
                had_target = true;
                bool sent = PhotonNetwork.RaiseEvent(target_event, payload, new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } }, SendOptions.SendReliable);
                sent_any |= sent;
                logger.LogDebug($"Report {report_event.Name} to actor {target.ActorNumber}: code={target_event}, sent={sent}");
            }
            return sent_any || !had_target;
        }
        /// <summary>
        /// An object array is a stage snapshot. A string is a mode change, accepted only for this
        /// stage and a newer revision, so repeated or reordered older changes are ignored.
        /// </summary>
        void OnAutoReportModeEvent(EventData event_data)
        {
            if (!IsReportFromHost(event_data)) return;
            if (event_data.CustomData is object[] snapshot) ApplyReportStage(snapshot);
            else if (event_data.CustomData is string json)
            {
                AutoReportModeData data = JsonUtility.FromJson<AutoReportModeData>(json);
                if (data == null || data.protocolVersion != REPORT_PROTOCOL_VERSION || data.isInitialSync) return;
                if (reportStageToken == data.stageToken && data.revision > autoReportModeRevision) ApplyAutoReportMode(data);
            }
        }
        /// <summary>
        /// Applies once per stage, because the token must still be null. Every shape and range
        /// check must pass or nothing changes. Counts are clamped to 0..99 and the token is set
        /// last, after catalog, counts and targets.
        /// </summary>
        void ApplyReportStage(object[] snapshot)
        {
            // Casting the mode flag to uint rejects negatives and values above 1 in one
            // comparison. For example, -1 becomes 4294967295.
            if (reportStageToken is not null || snapshot.Length != 4 || !(snapshot[0] is int[] view) || view.Length != 5 || view[0] != REPORT_PROTOCOL_VERSION || view[2] < 0 || ((uint)view[3]) > 1 || view[4] != reportStageReadyToken || !(snapshot[1] is int[] enemies) || enemies.Length == 0 || enemies.Length % STAGE_ENEMY_VALUES != 0 || !(snapshot[2] is string[] strings) || strings.Length % STAGE_ENEMY_NAMES != 0 || strings.Length / STAGE_ENEMY_NAMES != enemies.Length / STAGE_ENEMY_VALUES || !(snapshot[3] is int[] targets) || targets.Length % 2 != 0) return;
            List<EnemyData.Data> stage_enemies = new(enemies.Length / STAGE_ENEMY_VALUES);
            HashSet<int> ids = new();
            for (int enemy_index = 0, text_index = 0; enemy_index < enemies.Length; enemy_index += STAGE_ENEMY_VALUES, text_index += STAGE_ENEMY_NAMES)
            {
                int id = enemies[enemy_index], tier = enemies[enemy_index + 1], strength = enemies[enemy_index + 2];
                string english = strings[text_index];
                // Reject the whole snapshot instead of applying a half-trusted stage.
                if (id <= 0 || !ids.Add(id) || tier is < 1 or > 3 || strength < -1 || string.IsNullOrWhiteSpace(english)) return;
                stage_enemies.Add(new EnemyData.Data(id, tier, strength, english, strings[text_index + 1] ?? "", strings[text_index + 2] ?? "", strings[text_index + 3] ?? ""));
            }
            // Recreates enemyCountTable, so counts can only be written after this call.
            SetStageEnemyCatalog(stage_enemies);
            for (int enemy_index = 0; enemy_index < enemies.Length; enemy_index += STAGE_ENEMY_VALUES)
            {
                EnemyReportInfo info = enemyCountTable[enemies[enemy_index]];
                info.manualCount = Mathf.Clamp(enemies[enemy_index + 3], 0, MAX_REPORT_COUNT);
                info.autoCount = Mathf.Clamp(enemies[enemy_index + 4], 0, MAX_REPORT_COUNT);
            }
            for (int target_index = 0; target_index < targets.Length; target_index += 2)
                reportedAutoReportSpawns.Add((targets[target_index], targets[target_index + 1]));
            // Setting the token after all content means a snapshot rejected earlier leaves the
            // token null, and a later snapshot can still apply.
            reportStageToken = view[1];
            // isInitialSync applies mode and revision without showing the mode-change notice.
            ApplyAutoReportMode(new AutoReportModeData { stageToken = view[1], revision = view[2], enabled = view[3] != 0, isInitialSync = true });
            RefreshEnemyCatalogUi();
            logger.LogDebug($"Report stage synchronized: enemies={stage_enemies.Count}, revision={view[2]}");
        }
        /// <summary>
        /// Toggle callback on the host. In multiplayer the change is broadcast first and applied
        /// only if sending succeeded. Then it is persisted to config, where IO and permission
        /// errors are only logged.
        /// </summary>
        void SetHostAutoReportMode(bool enabled)
        {
            if (!IsReportHost() || !HasReportStage() || reportStageToken is null || autoReportMode == enabled) return;
            PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
            if (player == null || player.deadSet || player.isDisabled) return;
            // revision + 1 is reached only when the mode actually flips, because of the equality
            // check above, which keeps the parity rule in OnReportRequest valid.
            AutoReportModeData data = new() { stageToken = reportStageToken.Value, revision = autoReportModeRevision + 1, enabled = enabled, playerName = player.playerName };
            if (SemiFunc.IsMultiplayer() && !TrySendReportEvent(onAutoReportModeEvent, JsonUtility.ToJson(data), NetworkingEvents.RaiseOthers)) return;
            ApplyAutoReportMode(data);
            if (autoReportEnabled is null) return;
            try
            {
                autoReportEnabled.Value = enabled;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(exception.Message);
            }
        }
        /// <summary>
        /// Switches every row between auto and manual counts and rewrites the tier files. Queued
        /// notices are cleared because they belong to the previous mode. A non-initial change also
        /// shows a sound and a text notice.
        /// </summary>
        void ApplyAutoReportMode(AutoReportModeData data)
        {
            autoReportMode = data.enabled;
            autoReportModeRevision = data.revision;
            enemyReportQueue.Clear();
            foreach (var info in enemyCountTable.Values)
            {
                info.SetDisplayedCount(autoReportMode ? info.autoCount : info.manualCount);
                UpdateManualReportButtons(info);
            }
            UpdateEnemyReportInfoText();
            WriteDisplayedReportFiles(false, true, true, true);
            if (data.isInitialSync) return;
            showingModeNotice = true;
            string mode = autoReportMode ? "enabled" : "disabled";
            txt_EnemyReporter?.labelTMP.SetText(!SemiFunc.IsMultiplayer() ? $"Auto report {mode}!" : $"Auto report {mode} by {data.playerName}!");
            // The mode notice has no enemy icon, so the image is cleared and hidden.
            if (img_EnemyReportEnemy != null)
            {
                img_EnemyReportEnemy.sprite = null;
                img_EnemyReportEnemy.enabled = false;
            }
            if (TruckScreenText.instance != null && MenuManager.instance != null)
            {
                TruckScreenText.instance.newLineSound.Play(MenuManager.instance.soundPosition, 1f, 1f, 1f, 1f);
            }
            SetReportAnimation(EnemyReportAnimation.Begin);
        }
        /// <summary>
        /// Manual change request. It is refused in auto mode, without a stage token, for unknown
        /// ids, at the cap, or when removing with nothing to remove. The action is signed: +id adds
        /// and -id removes. The host confirms locally, and a client sends id and revision.
        /// </summary>
        void RequestManualReport(int enemy_id, bool @add)
        {
            if (!HasReportStage() || reportStageToken is null || autoReportMode || !enemyCountTable.TryGetValue(enemy_id, out EnemyReportInfo info) || (@add ? info.manualCount >= MAX_REPORT_COUNT : info.reportCount == 0 || info.manualCount == 0)) return;
            int action_id = @add ? enemy_id : -enemy_id;
            if (IsReportHost())
            {
                PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
                if (player != null && !player.deadSet && !player.isDisabled) ConfirmManualReport(action_id, player, PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
            }
            else SendReportRequest(new[] { REPORT_PROTOCOL_VERSION, (int)ReportRequest.Manual, reportStageToken.Value, action_id, autoReportModeRevision });
        }
        void ConfirmManualReport(int signed_id, PlayerAvatar player, int actor)
        {
            // Zero and int.MinValue are refused because neither has a positive enemy id. For
            // example, a -1 change at count 0 clamps back to 0 and is dropped as a no-op.
            if (signed_id == 0 || signed_id == int.MinValue || !enemyCountTable.TryGetValue(Mathf.Abs(signed_id), out EnemyReportInfo info)) return;
            int count = Mathf.Clamp(info.manualCount + (signed_id > 0 ? 1 : -1), 0, MAX_REPORT_COUNT);
            if (count == info.manualCount) return;
            ConfirmReport(new EnemyReportData { enemyId = signed_id, reportPlayerName = player.playerName, steamID = player.steamID, steamIDshort = player.steamIDshort, reporterActor = actor, confirmedCount = count, countChanged = true });
        }
        /// <summary>
        /// Stamps stage token and protocol version. In multiplayer it broadcasts first and applies
        /// locally only after a send went through. Returns false if there is no stage or nothing
        /// was sent.
        /// </summary>
        bool ConfirmReport(EnemyReportData report_data)
        {
            if (reportStageToken is null) return false;
            report_data.stageToken = reportStageToken.Value;
            report_data.protocolVersion = REPORT_PROTOCOL_VERSION;
            if (SemiFunc.IsMultiplayer() && !TrySendReportEvent(onEnemyReportEvent, JsonUtility.ToJson(report_data), NetworkingEvents.RaiseOthers)) return false;
            ApplyConfirmedReport(report_data);
            return true;
        }
        /// <summary>
        /// Catalog ids handed to prefabs without a known built-in type start here and count upward
        /// per new prefab.
        /// </summary>
        private const int FIRST_EXTRA_ENEMY_ID = 3001;
        /// <summary>
        /// Grab force at or above this value is treated as ungrabbable, so GetRequiredStrength
        /// returns -1.
        /// </summary>
        private const float GRAB_FORCE_UNGRABBABLE = 666666f;
        /// <summary>
        /// GetRequiredStrength treats throw force as 6 × (1 + this × upgrades).
        /// </summary>
        private const float GRAB_STRENGTH_PER_UPGRADE = 0.2f;
        /// <summary>
        /// Catalog built from loaded prefabs. Until it exists, the built-in EnemyData.datas table
        /// is used instead.
        /// </summary>
        private EnemyData.Data[] enemyCatalog;
        /// <summary>
        /// Director the catalog was last built for, so each director is scanned only once.
        /// </summary>
        private EnemyDirector enemyCatalogAttempt;
        /// <summary>
        /// Resource paths of the last complete catalog, or null when the last load was partial.
        /// </summary>
        private HashSet<string> enemyCatalogSources;
        private bool enemyCatalogLoading;
        private bool retryEnemyCatalog;
        /// <summary>
        /// True when some stage rows have no prefab name. GetStageEnemyId then also accepts a match
        /// by built-in enemy type.
        /// </summary>
        private bool stageHasLegacyEnemies;
        private readonly List<EnemyData.Data> stageEnemyList = new();
        /// <summary>
        /// Keyed by prefab name plus internal name. A value of 0 marks a pair shared by several
        /// rows.
        /// </summary>
        private readonly Dictionary<(string prefabName, string internalName), int> stagePrefabIds = new();
        /// <summary>
        /// Prefab name alone. A value of 0 marks a name shared by several rows.
        /// </summary>
        private readonly Dictionary<string, int> stageUniquePrefabIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Loaded catalog rows by resource path, kept across scenes so prefabs are read once.
        /// </summary>
        private readonly Dictionary<string, EnemyData.Data> loadedEnemyPrefabs = new(StringComparer.Ordinal);
        /// <summary>
        /// Resource paths whose prefab had no EnemyParent, skipped on later scans.
        /// </summary>
        private readonly HashSet<string> nonEnemyPrefabs = new(StringComparer.Ordinal);
        private int nextExtraEnemyId = FIRST_EXTRA_ENEMY_ID;
        KeyCode enemyReportKeyCode = KeyCode.R;
        ConfigEntry<string> enemyReportKeyCodeName;
        ConfigEntry<float> noticeFadeBeginTime, noticeFadeEndTime, noticeWaitTime, noticeWaitLoopTime;
        readonly ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource(nameof(EnemyReport));
        /// <summary>
        /// Rows sorted by enemy id and rebuilt, with zeroed counts, whenever the stage catalog
        /// changes.
        /// </summary>
        SortedDictionary<int, EnemyReportInfo> enemyCountTable = new();
        List<EnemyData.Data> enemyStrengthDataList = new();
        List<EnemyData.SpawnData> enemySpawnDataList = new();
        List<GameObject> spawnHeaderObjectList = new();
        TextMeshProUGUI headerLabelTMP;
        float headerLabelFontSize;
        NetworkedEvent onEnemyReportEvent;
        /// <summary>
        /// Confirmed reports waiting for the HUD notice. Their counts are shown only when they are
        /// dequeued.
        /// </summary>
        Queue<EnemyReportData> enemyReportQueue = new();
        REPOPopupPage enemyReportPopup;
        Transform t_Scroller, t_Handle;
        Transform t_EnemyReportScrollControl, t_EnemyReportHeader;
        CanvasGroup enemyReportCanvasGroup;
        REPOPopupPage strengthPopup;
        CanvasGroup strengthCanvasGroup;
        REPOPopupPage spawnPopup;
        CanvasGroup spawnCanvasGroup;
        REPOLabel txt_EnemyReportTitle;
        REPOLabel txt_EnemyReportDescription;
        REPOLabel txt_EnemyReporter;
        REPOLabel txt_EnemyReportInfo;
        Image img_EnemyReportEnemy;
        private readonly Dictionary<string, Sprite> enemyIcons = new(StringComparer.Ordinal);
        bool isMapActive = false;
        EnemyReportAnimation reportAnimation;
        float reportAnimationTime;
        int enemyIndex = 0, strengthIndex = 0;
        bool isSwapPopup = false, isOpen = false;
        public int selfStrength;
        Tab tab = Tab.None;
        REPOButton btn_Report, btn_Strength, btn_Spawn;
        RectTransform levelUITransform;
        Vector3? levelUIPosition = null;
        float? reportBackupPosition = null, reportHandleBackupPosition = null;
        float? strengthBackupPosition = null, strengthHandleBackupPosition = null;
        Vector3? spawnMenuScrollBoxPosition = null;
        /// <summary>
        /// Stage start. Creates the HUD labels under GoalUI once, clears the notice queue, installs
        /// the full catalog as the stage list, writes files, and resets sightings and the stage, in
        /// that order. Finally it starts the async catalog load.
        /// </summary>
        public void ResetEnemyReportInfo()
        {
            tab = Tab.None;
            float append_wide_x = 199.5f;
            float append_wide_y = 30f;
            if (txt_EnemyReportTitle == null)
            {
                txt_EnemyReportTitle = MenuAPI.CreateREPOLabel(null, GoalUI.instance.transform, new Vector2(-401.499f + append_wide_x, -102.53717f + append_wide_y));
                txt_EnemyReportTitle.labelTMP.horizontalAlignment = HorizontalAlignmentOptions.Center;
                txt_EnemyReportTitle.labelTMP.verticalAlignment = VerticalAlignmentOptions.Middle;
                txt_EnemyReportTitle.labelTMP.SetText("Enemy Report");
                txt_EnemyReportTitle.labelTMP.fontSize = 16;
            }
            if (txt_EnemyReportDescription == null)
            {
                txt_EnemyReportDescription = MenuAPI.CreateREPOLabel(null, GoalUI.instance.transform, new Vector2(-77.49899f, -119.5372f + append_wide_y));
                txt_EnemyReportDescription.labelTMP.horizontalAlignment = HorizontalAlignmentOptions.Left;
                txt_EnemyReportDescription.labelTMP.verticalAlignment = VerticalAlignmentOptions.Middle;
                txt_EnemyReportDescription.labelTMP.SetText($"[{enemyReportKeyCode}]: Open UI");
                txt_EnemyReportDescription.labelTMP.fontSize = 11;
            }
            if (txt_EnemyReporter == null)
            {
                txt_EnemyReporter = MenuAPI.CreateREPOLabel(null, GoalUI.instance.transform, new Vector2(-402.999f + append_wide_x, -134.5372f + append_wide_y));
                txt_EnemyReporter.labelTMP.horizontalAlignment = HorizontalAlignmentOptions.Center;
                txt_EnemyReporter.labelTMP.verticalAlignment = VerticalAlignmentOptions.Middle;
                txt_EnemyReporter.labelTMP.fontSize = 11;
                txt_EnemyReporter.labelTMP.color = Color.white;
            }
            if (txt_EnemyReportInfo == null)
            {
                txt_EnemyReportInfo = MenuAPI.CreateREPOLabel(null, GoalUI.instance.transform, new Vector2(-402.999f + append_wide_x, -149.0372f + append_wide_y));
                txt_EnemyReportInfo.labelTMP.horizontalAlignment = HorizontalAlignmentOptions.Center;
                txt_EnemyReportInfo.labelTMP.verticalAlignment = VerticalAlignmentOptions.Middle;
                txt_EnemyReportInfo.labelTMP.fontSize = 11;
                txt_EnemyReportInfo.labelTMP.color = Color.white;
            }
            if (img_EnemyReportEnemy == null)
            {
                // The icon holder is a button stripped of its MenuButton and REPOButton and
                // emptied of text. Only its image is kept. Unity's Destroy takes effect at frame
                // end, so the references stay usable here.
                var dummy_button = MenuAPI.CreateREPOButton("AB", null, txt_EnemyReportTitle.transform);
                Destroy(dummy_button.GetComponent<MenuButton>());
                Destroy(dummy_button);
                var texts = dummy_button.GetComponentsInChildren<TextMeshProUGUI>();
                if (texts != null)
                {
                    for (int i = 0; i < texts.Length; i++)
                    {
                        texts[i].SetText("");
                    }
                }
                dummy_button.rectTransform.localScale = Vector3.one;
                dummy_button.rectTransform.sizeDelta = new Vector2(32f, 32f);
                dummy_button.button.image.color = Color.white;
                dummy_button.button.image.raycastTarget = false;
                // Starts with a built-in icon at alpha 0. ShowEnemyReportNotice swaps the sprite
                // per report.
                dummy_button.button.image.sprite = LoadSprite(EnemyData.GetResourceName(EnemyData.Enemy.Elsa), 100);
                dummy_button.labelTMP.color = new Color(0, 0, 0, 0);
                dummy_button.transform.localPosition = new Vector2(285f - append_wide_x, 0);
                img_EnemyReportEnemy = dummy_button.button.image;
            }

            // get UI transform
            levelUITransform = LevelUI.instance.transformOffset;

            enemyReportQueue.Clear();

            // The HUD panel fades in only in a level. Elsewhere the labels are also disabled
            // below.
            if (SemiFunc.RunIsLevel()) SetReportAnimation(EnemyReportAnimation.Begin);

            txt_EnemyReportTitle.enabled = txt_EnemyReportDescription.enabled = img_EnemyReportEnemy.enabled = SemiFunc.RunIsLevel();
            txt_EnemyReporter?.labelTMP.SetText("");
            img_EnemyReportEnemy.color = new Color(1f, 1f, 1f, 0);

            // Uses the loaded catalog when there is one. A client's list is replaced later by the
            // host snapshot.
            SetStageEnemyCatalog(enemyCatalog ?? EnemyData.datas);
            WriteDisplayedReportFiles(true, true, true, true);
            UpdateEnemyReportInfoText();
            ResetAutoReportLevel();
            ResetReportStage();
            EnsureEnemyCatalog();
        }
        public void CloseEnemyReportPopup()
        {
            isOpen = false;
            MenuAPI.CloseAllPagesAddedOnTop();
            if (enemyReportPopup != null) enemyReportPopup.ClosePage(true);
        }

        /// <summary>
        /// Closes any open page first and opens only in a level, lobby or shop. Pages are built
        /// once. The page is opened through SelectTab's callback after the default tab, Report in a
        /// level or Strength otherwise, has been built.
        /// </summary>
        public void OpenEnemyReportPopup(bool isInMenu = false)
        {
            isSwapPopup = false;

            CloseEnemyReportPopup();
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;

            isOpen = true;


            if (enemyReportPopup == null)
            {
                enemyIndex = 0;
                enemyReportPopup = MenuAPI.CreateREPOPopupPage("Enemy Report", true, !isInMenu, 0, isInMenu ? new Vector2(40, 0) : new Vector2(-100, 0));
                headerLabelTMP = enemyReportPopup.headerTMP;
                headerLabelFontSize = headerLabelTMP.fontSize;
                t_EnemyReportScrollControl = enemyReportPopup.menuScrollBox.transform;
                t_EnemyReportHeader = enemyReportPopup.headerTMP.transform;
                t_Scroller = enemyReportPopup.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Scroller");
                t_Handle = enemyReportPopup.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Handle");
                enemyReportCanvasGroup = enemyReportPopup.gameObject.AddComponent<CanvasGroup>();
                enemyReportPopup.AddElement(t =>
                {
                    // Tab buttons ignore clicks while isSwapPopup is set. SelectTab itself checks
                    // whether it was superseded.
                    btn_Report = MenuAPI.CreateREPOButton("Report", () => { if (!isSwapPopup) StartCoroutine(SelectTab(Tab.Report)); }, t);
                    btn_Report.labelTMP.fontSize = 24;
                    btn_Report.rectTransform.localPosition = new Vector3(156.8f, 267.7f, 0);
                    btn_Strength = MenuAPI.CreateREPOButton("Strength", () => { if (!isSwapPopup) StartCoroutine(SelectTab(Tab.Strength)); }, t);
                    btn_Strength.labelTMP.fontSize = 24;
                    btn_Strength.rectTransform.localPosition = new Vector3(152.1f, 230.9f, 0f);
                    btn_Spawn = MenuAPI.CreateREPOButton("Spawn", () => { if (!isSwapPopup) StartCoroutine(SelectTab(Tab.Spawn)); }, t);
                    btn_Spawn.labelTMP.fontSize = 24;
                    btn_Spawn.rectTransform.localPosition = new Vector3(159.3f, 194.8f, 0f);

                    spawnHeaderObjectList.Clear();

                    float add_y = -20;
                    var levelLabel = MenuAPI.CreateREPOLabel("Level", t, new Vector2(260.0158f, 272.8125f + add_y));
                    levelLabel.labelTMP.fontSize = 24;
                    spawnHeaderObjectList.Add(levelLabel.gameObject);
                    var tier1Label = MenuAPI.CreateREPOLabel("<color=#00FFFF>Tier1</color>", t, new Vector2(328.52f, 272.8125f + add_y));
                    tier1Label.labelTMP.fontSize = 24;
                    spawnHeaderObjectList.Add(tier1Label.gameObject);
                    var tier2Label = MenuAPI.CreateREPOLabel("<color=yellow>Tier2</color>", t, new Vector2(392.6239f, 272.8125f + add_y));
                    tier2Label.labelTMP.fontSize = 24;
                    spawnHeaderObjectList.Add(tier2Label.gameObject);
                    var tier3Label = MenuAPI.CreateREPOLabel("<color=red>Tier3</color>", t, new Vector2(453.9276f, 272.8125f + add_y));
                    tier3Label.labelTMP.fontSize = 24;
                    spawnHeaderObjectList.Add(tier3Label.gameObject);
                });
            }

            // Manual and auto reporting exist only in levels, so the Report tab is hidden
            // elsewhere.
            btn_Report.gameObject.SetActive(SemiFunc.RunIsLevel());

            selfStrength = 0;
            string steamId = PlayerController.instance.playerSteamID;
            // TryGetValue leaves 0 when the local player has no strength upgrade entry.
            StatsManager.instance.playerUpgradeStrength.TryGetValue(steamId, out selfStrength);

            if (strengthPopup == null)
            {
                enemyStrengthDataList.Clear();

                strengthIndex = 0;
                strengthPopup = MenuAPI.CreateREPOPopupPage($"Strength to Throw ({selfStrength})", true, false, 0, isInMenu ? new Vector2(40, 0) : new Vector2(-100, 0));
                // The strength and spawn pages are parented under the report popup. Every tab
                // fills the report popup's scroll view through the Create methods.
                strengthPopup.transform.SetParent(enemyReportPopup.transform);
                strengthPopup.transform.localPosition = Vector3.zero;
                strengthCanvasGroup = strengthPopup.gameObject.AddComponent<CanvasGroup>();
            }
            else
            {
                if (headerLabelTMP != null)
                {
                    headerLabelTMP.SetText($"Strength to Throw ({selfStrength})");
                }
                foreach (var data in enemyStrengthDataList)
                {
                    data.UpdateTexts();
                }
            }

            if (spawnPopup == null)
            {
                spawnPopup = MenuAPI.CreateREPOPopupPage($"Enemy Spawn Info ({RunManager.instance.levelsCompleted + 1})", true, false, 0, isInMenu ? new Vector2(40, 0) : new Vector2(-100, 0));
                spawnCanvasGroup = spawnPopup.gameObject.AddComponent<CanvasGroup>();
                spawnPopup.transform.SetParent(enemyReportPopup.transform);
            }
            else
            {
                for (int i = 0, length = enemySpawnDataList.Count; i < length; i++)
                {
                    enemySpawnDataList[i].UpdateText();
                }
            }

            StartCoroutine(SelectTab(SemiFunc.RunIsLevel() ? Tab.Report : Tab.Strength, () => { enemyReportPopup.OpenPage(true); }));
            UpdateButtonTexts();
            UpdateHeader();
        }

        /// <summary>
        /// Binds all config entries. An unparsable key name keeps R. Creates the three networked
        /// events, whose codes are published later by PublishReportEventCodes.
        /// </summary>
        private void Initialize()
        {
            enemyReportKeyCodeName = Config.Bind("General", "Enemy Report KeyCode Name", "R", new ConfigDescription("Key code for displaying the enemy report page.\nKeyCode Reference:https://docs.unity3d.com/ja/2022.3/ScriptReference/KeyCode.html"));
            noticeFadeBeginTime = Config.Bind("General", "Notice Fade Begin Time", 0.5f, new ConfigDescription("Notification fade-in duration.", new AcceptableValueRange<float>(0.1f, 5)));
            noticeFadeEndTime = Config.Bind("General", "Notice Fade End Time", 0.5f, new ConfigDescription("Notification fade-out duration.", new AcceptableValueRange<float>(0.1f, 5)));
            noticeWaitTime = Config.Bind("General", "Notice Wait Time", 3f, new ConfigDescription("Notification display time.", new AcceptableValueRange<float>(0.1f, 60)));
            noticeWaitLoopTime = Config.Bind("General", "Consecutive Notification Display Duration", 1.5f, new ConfigDescription("Consecutive notification display duration.", new AcceptableValueRange<float>(0.1f, 60)));
            // --- Auto Report Feature ---
            autoReportEnabled = Config.Bind("General", "Auto Report", true, "Automatically report spotted enemies.");
            if (Enum.TryParse(enemyReportKeyCodeName.Value, out KeyCode keyCode))
            {
                enemyReportKeyCode = keyCode;
            }
            onEnemyReportEvent = new NetworkedEvent("EnemyReport", OnEnemyReportEvent);
            onReportRequestEvent = new NetworkedEvent("EnemyReportAuto", OnReportRequest);
            onAutoReportModeEvent = new NetworkedEvent("EnemyReportMode", OnAutoReportModeEvent);
            EscapeMenuButton.Register();
        }

        /// <summary>
        /// Writes one file per selected tier with "Name : count" lines for the displayed count, in
        /// stage order. For example, Tier2.txt might hold "Name : 3". is_stage also writes
        /// Stage.txt with the current level number, levelsCompleted + 1.
        /// </summary>
        void WriteDisplayedReportFiles(bool is_stage, bool is_tier1, bool is_tier2, bool is_tier3)
        {
            // The files hold what the HUD shows, so that other tools can read the report.
            string folder = Path.Combine(Paths.ConfigPath, "EnemyReport");
            Directory.CreateDirectory(folder);
            bool[] is_tiers = { is_tier1, is_tier2, is_tier3 };
            for (int tier = 1; tier <= 3; tier++)
            {
                if (!is_tiers[tier - 1]) continue;
                StringBuilder sb = new();
                foreach (EnemyData.Data data in stageEnemyList)
                {
                    if (data.tier == tier) sb.AppendLine($"{data.englishName} : {enemyCountTable[data.id].reportCount}");
                }
                File.WriteAllText(Path.Combine(folder, $"Tier{tier}.txt"), sb.ToString());
            }
            if (is_stage) File.WriteAllText(Path.Combine(folder, "Stage.txt"), (RunManager.instance.levelsCompleted + 1).ToString());
        }

        void Update()
        {
            if (LevelUI.instance != null && MapToolController.instance != null && MapToolController.instance.Active)
            {
                // move UI position
                if (!levelUIPosition.HasValue)
                {
                    levelUIPosition = LevelUI.instance.transformOffset.localPosition;
                }
                // The offset is taken from the position saved on first use, so it does not build
                // up frame after frame.
                LevelUI.instance.transformOffset.localPosition = new Vector3(levelUIPosition.Value.x - 40.4f, levelUIPosition.Value.y - 33.3f, levelUIPosition.Value.z);
            }

            // A dead or absent local player (main menu, loading) cannot open the popup, and any open popup is closed.
            if (SemiFunc.PlayerAvatarLocal()?.playerHealth.health > 0)
            {
                // The key opens the popup only when no game menu page is open. While the popup is
                // open, the key or Escape closes it.
                if (enemyReportPopup == null || !isOpen)
                {
                    var isMenuOpen = MenuManager.instance.currentMenuPage;
                    if (Input.GetKeyDown(enemyReportKeyCode) && !isMenuOpen)
                    {
                        OpenEnemyReportPopup();
                    }
                }

                else if (enemyReportPopup != null && isOpen)
                {
                    if (Input.GetKeyDown(enemyReportKeyCode) || Input.GetKeyDown(KeyCode.Escape))
                    {
                        CloseEnemyReportPopup();
                    }
                }
            }
            else
            {
                if (enemyReportPopup != null && isOpen)
                {
                    CloseEnemyReportPopup();
                }
            }

            // The HUD labels are fully shown while the map is open and hidden when it closes. Only
            // the alpha changes, so the animation can override it.
            if (Map.Instance != null && isMapActive != Map.Instance.Active)
            {
                isMapActive = Map.Instance.Active;

                txt_EnemyReportInfo.labelTMP.color = ChangeColorAlpha(txt_EnemyReportInfo.labelTMP.color, isMapActive ? 1 : 0);
                txt_EnemyReportTitle.labelTMP.color = ChangeColorAlpha(txt_EnemyReportTitle.labelTMP.color, isMapActive ? 1 : 0);
                txt_EnemyReportDescription.labelTMP.color = ChangeColorAlpha(txt_EnemyReportDescription.labelTMP.color, isMapActive ? 1 : 0);
            }

            // Alpha follows the fraction of the phase that has elapsed. Example: Begin lasts 0.5
            // s, and 0.25 s remaining gives alpha 1 − 0.25/0.5 = 0.5.
            if (reportAnimationTime > 0)
            {
                reportAnimationTime = Mathf.Max(reportAnimationTime - Time.deltaTime, 0);

                switch (reportAnimation)
                {
                    case EnemyReportAnimation.Begin:
                        txt_EnemyReporter.labelTMP.color = ChangeColorAlpha(txt_EnemyReporter.labelTMP.color, Mathf.Lerp(0, 1, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));

                        txt_EnemyReportInfo.labelTMP.color = ChangeColorAlpha(txt_EnemyReportInfo.labelTMP.color, Mathf.Lerp(0, 1, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));
                        txt_EnemyReportTitle.labelTMP.color = ChangeColorAlpha(txt_EnemyReportTitle.labelTMP.color, Mathf.Lerp(0, 1, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));
                        txt_EnemyReportDescription.labelTMP.color = ChangeColorAlpha(txt_EnemyReportDescription.labelTMP.color, Mathf.Lerp(0, 1, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));

                        // The icon only fades with text showing, so an empty reporter line leaves
                        // the icon's alpha unchanged.
                        if (!Utility.IsNullOrWhiteSpace(txt_EnemyReporter.labelTMP.text))
                        {
                            img_EnemyReportEnemy.color = ChangeColorAlpha(img_EnemyReportEnemy.color, Mathf.Lerp(0, 1, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));
                        }
                        break;
                    case EnemyReportAnimation.Loop:
                        txt_EnemyReportInfo.labelTMP.color = ChangeColorAlpha(txt_EnemyReportInfo.labelTMP.color, 1);
                        txt_EnemyReportTitle.labelTMP.color = ChangeColorAlpha(txt_EnemyReportTitle.labelTMP.color, 1);
                        txt_EnemyReportDescription.labelTMP.color = ChangeColorAlpha(txt_EnemyReportDescription.labelTMP.color, 1);

                        if (!Utility.IsNullOrWhiteSpace(txt_EnemyReporter.labelTMP.text))
                        {
                            img_EnemyReportEnemy.color = ChangeColorAlpha(img_EnemyReportEnemy.color, 1);
                        }
                        break;
                    case EnemyReportAnimation.End:
                        txt_EnemyReporter.labelTMP.color = ChangeColorAlpha(txt_EnemyReporter.labelTMP.color, Mathf.Lerp(1, 0, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));

                        // While the map is open, the report list stays visible instead of fading
                        // out.
                        txt_EnemyReportInfo.labelTMP.color = ChangeColorAlpha(txt_EnemyReportInfo.labelTMP.color, isMapActive ? 1 : Mathf.Lerp(1, 0, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));
                        txt_EnemyReportTitle.labelTMP.color = ChangeColorAlpha(txt_EnemyReportTitle.labelTMP.color, Mathf.Lerp(1, 0, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));
                        txt_EnemyReportDescription.labelTMP.color = ChangeColorAlpha(txt_EnemyReportDescription.labelTMP.color, Mathf.Lerp(1, 0, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));

                        if (!Utility.IsNullOrWhiteSpace(txt_EnemyReporter.labelTMP.text))
                        {
                            img_EnemyReportEnemy.color = ChangeColorAlpha(img_EnemyReportEnemy.color, Mathf.Lerp(1, 0, 1 - reportAnimationTime / GetReportAnimationTime(reportAnimation)));
                        }
                        break;
                }
                // When a phase ends, Begin leads to Loop, Loop to End, and End hands over to the
                // next queued notice or to None.
                if (reportAnimationTime == 0)
                {
                    switch (reportAnimation)
                    {
                        case EnemyReportAnimation.Begin:
                            SetReportAnimation(EnemyReportAnimation.Loop);
                            break;
                        case EnemyReportAnimation.Loop:
                            SetReportAnimation(EnemyReportAnimation.End);
                            break;
                        case EnemyReportAnimation.End:
                            AdvanceReportNotice();
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Only the host gets the mode toggle. Its callback is SetHostAutoReportMode.
        /// </summary>
        void AddAutoReportToggle()
        {
            if (!IsReportHost()) return;
            enemyReportPopup?.AddElementToScrollView(parent =>
            {
                REPOToggle auto_report_toggle = MenuAPI.CreateREPOToggle("AUTO REPORT", SetHostAutoReportMode, parent, Vector2.zero, "ON", "OFF", autoReportMode);
                auto_report_toggle.labelTMP.fontSize = 18;
                autoReportToggle = auto_report_toggle;
                return auto_report_toggle.rectTransform;
            });
        }

        /// <summary>
        /// Plays a sound, sets the enemy icon and writes the line: "reported" or "canceled" by the
        /// sign of enemyId, with the reporter's name for other players' reports. If countChanged is
        /// false, the line is left blank.
        /// </summary>
        void ShowEnemyReportNotice(EnemyReportData report_data)
        {
            TruckScreenText.instance.newLineSound.Play(MenuManager.instance.soundPosition, 1f, 1f, 1f, 1f);

            EnemyData.Data enemy = enemyCountTable[Mathf.Abs(report_data.enemyId)].data;
            img_EnemyReportEnemy.sprite = LoadEnemyIcon(enemy);
            img_EnemyReportEnemy.enabled = img_EnemyReportEnemy.sprite != null;

            bool own_report = IsOwnReport(report_data);
            if (report_data.countChanged)
            {
                string enemy_label = $"<color={enemy.GetTierColor()}>[{enemy.englishName}]</color>";
                bool reported = report_data.enemyId > 0;
                if (own_report)
                {
                    if (reported) txt_EnemyReporter?.labelTMP.SetText(enemy_label + " reported!");
                    else txt_EnemyReporter?.labelTMP.SetText(enemy_label + " report canceled!");
                }
                else if (reported) txt_EnemyReporter?.labelTMP.SetText(enemy_label + " reported by " + report_data.reportPlayerName + "!");
                else txt_EnemyReporter?.labelTMP.SetText(enemy_label + " report canceled by " + report_data.reportPlayerName + "!");
            }
            else txt_EnemyReporter?.labelTMP.SetText("");

            SetReportAnimation(EnemyReportAnimation.Begin);
        }

        /// <summary>
        /// Builds one row: a stripped name button, a cloned icon, +1/-1 buttons and a count label.
        /// The button pitch falls by row. Example: row 3 gives 2.06 − 0.06 × 3 = 1.88.
        /// </summary>
        void AddEnemyReportElement(EnemyData.Data data)
        {
            string enemyName = data.GetEnemyName();
            enemyReportPopup?.AddElementToScrollView(parent =>
            {
                REPOButton enemyButton = MenuAPI.CreateREPOButton(enemyName, null, parent);
                enemyButton.labelTMP.fontSize = 24;
                enemyButton.rectTransform.anchoredPosition = new Vector2(enemyButton.rectTransform.anchoredPosition.x + 21.38f, enemyButton.rectTransform.anchoredPosition.y);

                var oldButton = enemyButton.GetComponent<MenuButton>();
                Destroy(oldButton);
                Destroy(enemyButton);

                var icon_button = Instantiate(enemyButton.gameObject, enemyButton.rectTransform).GetComponent<REPOButton>();
                {
                    var texts = icon_button.GetComponentsInChildren<TextMeshProUGUI>();
                    if (texts != null)
                    {
                        for (int i = 0; i < texts.Length; i++)
                        {
                            texts[i].SetText("");
                        }
                    }
                    icon_button.rectTransform.sizeDelta = new Vector2(enemyButton.rectTransform.sizeDelta.y * 0.75f, enemyButton.rectTransform.sizeDelta.y * 0.75f);
                    icon_button.button.image.color = Color.white;
                    icon_button.button.image.raycastTarget = false;
                    icon_button.button.image.sprite = LoadEnemyIcon(data);
                    icon_button.rectTransform.anchoredPosition = new Vector2(-18f + icon_button.rectTransform.anchoredPosition.x - 21.94f, icon_button.rectTransform.anchoredPosition.y + 4.8f);
                }

                var plusButton = MenuAPI.CreateREPOButton("+1", () =>
                {
                    RequestManualReport(data.id, add: true);
                }, enemyButton.transform);
                plusButton.menuButton.buttonPitch = BASE_PITCH + (ADD_PITCH * enemyIndex);
                plusButton.transform.localPosition = new Vector3(plusButton.transform.localPosition.x + 145, plusButton.transform.localPosition.y);

                var minusButton = MenuAPI.CreateREPOButton("-1", () =>
                {
                    RequestManualReport(data.id, add: false);
                }, enemyButton.transform);
                minusButton.transform.localPosition = new Vector3(minusButton.transform.localPosition.x + 185, minusButton.transform.localPosition.y);
                minusButton.menuButton.buttonPitch = BASE_PITCH + (ADD_PITCH * enemyIndex);

                EnemyReportInfo info = enemyCountTable[data.id];
                // Stored row references let count updates and button visibility reach this row
                // until ClearScrollElements drops them.
                info.txt_ReportCount = LayoutReportRow(enemyButton, minusButton);

                info.plusButton = plusButton.GetComponent<UnityEngine.UI.Button>();
                info.minusButton = minusButton.GetComponent<UnityEngine.UI.Button>();
                info.UpdateText();
                UpdateManualReportButtons(info);
                enemyIndex++;
                return enemyButton.rectTransform;
            });
        }
        /// <summary>
        /// Places the count label 38.06 units right of the minus button at the same height.
        /// </summary>
        static TextMeshProUGUI LayoutReportRow(REPOButton row, REPOButton minus_button)
        {
            row.labelTMP.enableAutoSizing = false;
            Vector3 row_position = minus_button.transform.localPosition;
            REPOLabel label = MenuAPI.CreateREPOLabel("0", row.transform, new Vector2(row_position.x + 28.06f + 2f + 5f + 3f, row_position.y));
            TextMeshProUGUI count = label.labelTMP;
            count.enableAutoSizing = false;
            count.fontSize = 20;
            count.raycastTarget = false;
            return count;
        }

        /// <summary>
        /// Strength row titled with the value GetStrengthValue gives for the local strength, plus
        /// an icon clone that is then stripped of its button components.
        /// </summary>
        void AddStrengthElement(EnemyData.Data data, TextMeshProUGUI strengthTitleLabelTMP)
        {
            string enemyName = data.GetEnemyName();
            enemyReportPopup?.AddElementToScrollView(parent =>
            {
                data.strengthTitleLabelTMP = strengthTitleLabelTMP;

                var enemyButton = MenuAPI.CreateREPOButton($"{enemyName} ({data.GetStrengthValue(selfStrength)})", null, parent);
                enemyButton.labelTMP.fontSize = 24;
                data.strengthLabelTMP = enemyButton.labelTMP;
                enemyButton.rectTransform.anchoredPosition = new Vector2(enemyButton.rectTransform.anchoredPosition.x + 21.38f + 2.78f + 3.18f, enemyButton.rectTransform.anchoredPosition.y);

                enemyButton.menuButton.buttonPitch = BASE_PITCH + (ADD_PITCH * strengthIndex);

                var icon_button = Instantiate(enemyButton.gameObject, enemyButton.rectTransform).GetComponent<REPOButton>();
                {
                    var texts = icon_button.GetComponentsInChildren<TextMeshProUGUI>();
                    if (texts != null)
                    {
                        for (int i = 0; i < texts.Length; i++)
                        {
                            texts[i].SetText("");
                        }
                    }
                    icon_button.rectTransform.sizeDelta = new Vector2(enemyButton.rectTransform.sizeDelta.y * 0.75f, enemyButton.rectTransform.sizeDelta.y * 0.75f);
                    icon_button.button.image.color = Color.white;
                    icon_button.button.image.raycastTarget = false;
                    icon_button.button.image.sprite = LoadEnemyIcon(data);
                    icon_button.rectTransform.anchoredPosition = new Vector2(-18f + icon_button.rectTransform.anchoredPosition.x - 21.94f - 9.76f - 9.76f, icon_button.rectTransform.anchoredPosition.y + 4.8f);
                }

                var oldButton = icon_button.GetComponent<MenuButton>();
                Destroy(oldButton);
                Destroy(icon_button);

                strengthIndex++;
                return enemyButton.rectTransform;
            });
        }

        /// <summary>
        /// Rebuilds the HUD list from displayed counts, skipping zeros. A tier header is added
        /// whenever the tier changes, which relies on stageEnemyList being sorted by tier. With no
        /// counts it shows "No Reports." Outside a level the label stays empty.
        /// </summary>
        void UpdateEnemyReportInfoText()
        {
            if (txt_EnemyReportInfo == null)
            {
                return;
            }

            txt_EnemyReportInfo.labelTMP.SetText("");

            if (RunManager.instance == null || !SemiFunc.RunIsLevel())
            {
                return;
            }

            int oldTier = 0;
            StringBuilder sb = new();
            foreach (EnemyData.Data data in stageEnemyList)
            {
                int count = enemyCountTable[data.id].reportCount;
                if (count > 0)
                {
                    string color = data.GetTierColor();
                    if (oldTier != data.tier)
                    {
                        oldTier = data.tier;
                        sb.AppendLine($"<color={color}>[Tier{data.tier}]</color>");
                    }
                    sb.AppendLine($"<color={color}>{data.englishName} : {count}</color>");
                }
            }
            if (sb.Length == 0)
            {
                sb.Append("No Reports.");
            }
            txt_EnemyReportInfo.labelTMP.SetText(sb.ToString());
        }

        void SetReportAnimation(EnemyReportAnimation animation)
        {
            reportAnimation = animation;
            reportAnimationTime = GetReportAnimationTime(animation);
        }

        float GetReportAnimationTime(EnemyReportAnimation animation)
        {
            switch (reportAnimation)
            {
                case EnemyReportAnimation.None: return 0;
                case EnemyReportAnimation.Begin: return noticeFadeBeginTime.Value;
                // While more notices are queued, the hold uses the shorter consecutive duration,
                // 1.5 s by default instead of 3 s.
                case EnemyReportAnimation.Loop: return enemyReportQueue.Count == 0 ? noticeWaitTime.Value : noticeWaitLoopTime.Value;
                case EnemyReportAnimation.End: return noticeFadeEndTime.Value;
            }
            return 0;
        }

        Color ChangeColorAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, Mathf.Clamp01(alpha));
        }

        /// <summary>
        /// Known enemies use their built-in resource name. Others use Tier{tier}_{name without
        /// spaces}.png, with a fallback to Unknown.png when no such resource exists. Results are
        /// cached by resource name, null sprites included.
        /// </summary>
        Sprite LoadEnemyIcon(EnemyData.Data data)
        {
            string resourceName = data.enemy != EnemyData.Enemy.None ? EnemyData.GetResourceName(data.enemy) : $"EnemyReport.Resources.Tier{data.tier}_{data.englishName.Replace(" ", "")}.png";
            if (Assembly.GetExecutingAssembly().GetManifestResourceInfo(resourceName) is null) resourceName = "EnemyReport.Resources.Unknown.png";
            if (!enemyIcons.TryGetValue(resourceName, out Sprite sprite))
            {
                sprite = LoadSprite(resourceName);
                enemyIcons.Add(resourceName, sprite);
            }
            return sprite;
        }

        /// <summary>
        /// Decodes an embedded PNG into a centered sprite. Returns null and logs when the resource
        /// is missing.
        /// </summary>
        private Sprite LoadSprite(string resource_name, int pixels_per_unit = 100)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using Stream stream = assembly.GetManifestResourceStream(resource_name);
            if (stream == null)
            {
                Debug.LogError($"[EnemyReporter] Resource not found: {resource_name}");
                return null;
            }

            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);

            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.LoadImage(data);
            texture.filterMode = FilterMode.Bilinear;

            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixels_per_unit);
        }

        /// <summary>
        /// Clears a tab's scroll rows and restores the scroll box moved by the Spawn tab. Row
        /// references are dropped so later updates skip destroyed objects. Children whose name
        /// contains "[ALWAYS" are kept. The others are detached before Destroy, because Destroy
        /// only acts at frame end.
        /// </summary>
        void ClearScrollElements(REPOPopupPage page)
        {
            if (page == null) return;
            if (page.menuScrollBox == null) return;

            var scroller = page.menuScrollBox.scroller;
            if (scroller == null) return;

            if (tab != Tab.Spawn && spawnMenuScrollBoxPosition.HasValue)
            {
                page.menuScrollBox.transform.localPosition = spawnMenuScrollBoxPosition.Value;
            }

            autoReportToggle = null;
            foreach (var info in enemyCountTable.Values)
            {
                info.txt_ReportCount = null;
                info.plusButton = null;
                info.minusButton = null;
            }

            for (int i = scroller.childCount - 1; i >= 0; i--)
            {
                var child = scroller.GetChild(i);
                if (!child.gameObject.name.Contains("[ALWAYS"))
                {
                    child.gameObject.SetActive(false);
                    child.SetParent(null, false);
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Report tab: the host toggle first, then one row per stage enemy, with pitch restarting
        /// at index 0.
        /// </summary>
        void CreateEnemyReportPopup()
        {
            ClearScrollElements(enemyReportPopup);
            AddAutoReportToggle();
            enemyIndex = 0;
            foreach (EnemyData.Data data in stageEnemyList)
            {
                AddEnemyReportElement(data);
            }
            enemyReportPopup.menuScrollBox.scroller.GetComponent<REPOScrollView>()?.UpdateElements();
        }

        /// <summary>
        /// Strength tab, sorted by strength and then by tier and name. Uses the stage list in a
        /// level and the full catalog elsewhere. A title row is added whenever the strength value
        /// changes.
        /// </summary>
        void CreateStrengthPopup()
        {
            ClearScrollElements(enemyReportPopup);
            strengthIndex = 0;
            enemyStrengthDataList.Clear();
            List<EnemyData.Data> enemies = SemiFunc.RunIsLevel() ? new List<EnemyData.Data>(stageEnemyList) : new List<EnemyData.Data>(enemyCatalog ?? EnemyData.datas);
            enemies.Sort(CompareStrengthListRows);
            // Sentinel, so the first row opens a new strength group.
            int lastStrength = int.MaxValue;
            TextMeshProUGUI strengthTitleLabelTMP = null;
            foreach (EnemyData.Data data in enemies)
            {
                if (lastStrength != data.strength)
                {
                    lastStrength = data.strength;
                    enemyReportPopup?.AddElementToScrollView(parent =>
                    {
                        REPOLabel titleLabel = MenuAPI.CreateREPOLabel($"<color=white>Strength: {data.GetStrengthValue(selfStrength)}</color>", parent);
                        titleLabel.labelTMP.fontSize -= 8;
                        strengthTitleLabelTMP = titleLabel.labelTMP;
                        return titleLabel.rectTransform;
                    });
                }
                AddStrengthElement(data, strengthTitleLabelTMP);
                enemyStrengthDataList.Add(data);
            }
        }

        /// <summary>
        /// Spawn tab with six fixed level-range rows. A blank row for index -1 comes first. The
        /// scroll box is shifted down 24.5 from its first saved position, and ClearScrollElements
        /// restores it.
        /// </summary>
        void CreateSpawnPopup()
        {
            ClearScrollElements(enemyReportPopup);
            enemySpawnDataList.Clear();
            enemySpawnDataList.Add(new EnemyData.SpawnData(1, 2, 1, 0, 1));
            enemySpawnDataList.Add(new EnemyData.SpawnData(3, 5, 1, 1, 1));
            enemySpawnDataList.Add(new EnemyData.SpawnData(6, 8, 2, 2, 2));
            enemySpawnDataList.Add(new EnemyData.SpawnData(9, 9, 2, 3, 2));
            enemySpawnDataList.Add(new EnemyData.SpawnData(10, 19, 2, 3, 3));
            enemySpawnDataList.Add(new EnemyData.SpawnData(20, int.MaxValue, 3, 4, 4));

            if (!spawnMenuScrollBoxPosition.HasValue)
            {
                spawnMenuScrollBoxPosition = enemyReportPopup?.menuScrollBox.transform.localPosition;
            }
            enemyReportPopup.menuScrollBox.transform.localPosition = spawnMenuScrollBoxPosition.Value + new Vector3(0, -24.5f, 0);

            for (int i = -1, count = enemySpawnDataList.Count; i < count; i++)
            {
                enemyReportPopup?.AddElementToScrollView(parent =>
                {
                    float append_wide_x = 199.5f;
                    float append_wide_y = -99.5f;
                    // Rows are spaced 29.298 apart, and index -1 shares row 0's height. Example: i
                    // = 2 gives 184.3624 − 58.5962 = 125.7662.
                    float row_y = 184.3624f - 29.298096f * Mathf.Max(0, i);
                    REPOLabel levelLabel = MenuAPI.CreateREPOLabel("", parent, new Vector2(append_wide_x - 197.5f - 149.7091f, row_y));
                    REPOLabel tier1Label = MenuAPI.CreateREPOLabel("", parent, new Vector2(append_wide_y + append_wide_x - 100.5f - 95.60582f + 97.30594f, row_y));
                    REPOLabel tier2Label = MenuAPI.CreateREPOLabel("", parent, new Vector2(append_wide_y + append_wide_x - 101f - 31.4019f + 97.30594f, row_y));
                    REPOLabel tier3Label = MenuAPI.CreateREPOLabel("", parent, new Vector2(append_wide_y + append_wide_x - 100.5f + 29.70008f + 97.30594f, row_y));
                    levelLabel.labelTMP.color = Color.white;
                    tier1Label.labelTMP.color = Color.white;
                    tier2Label.labelTMP.color = Color.white;
                    tier3Label.labelTMP.color = Color.white;
                    if (i != -1)
                    {
                        enemySpawnDataList[i].SetSpawnText(levelLabel.labelTMP, tier1Label.labelTMP, tier2Label.labelTMP, tier3Label.labelTMP);
                        enemySpawnDataList[i].UpdateText();
                    }
                    return levelLabel.rectTransform;
                });
            }
        }

        /// <summary>
        /// Header text and size follow the tab. Strength and Spawn use 70% of the original size
        /// without auto-sizing. The tier column labels are shown only on Spawn.
        /// </summary>
        void UpdateHeader()
        {
            switch (tab)
            {
                case Tab.Report:
                    headerLabelTMP.SetText("Enemy Report");
                    headerLabelTMP.fontSize = headerLabelFontSize;
                    headerLabelTMP.enableAutoSizing = true;
                    headerLabelTMP.rectTransform.sizeDelta = new Vector2(1000f, headerLabelTMP.rectTransform.sizeDelta.y);
                    break;
                case Tab.Strength:
                    headerLabelTMP.SetText($"Strength to Throw ({selfStrength})");
                    headerLabelTMP.fontSize = headerLabelFontSize * 0.7f;
                    headerLabelTMP.enableAutoSizing = false;
                    headerLabelTMP.rectTransform.sizeDelta = new Vector2(1000f, headerLabelTMP.rectTransform.sizeDelta.y);
                    break;
                case Tab.Spawn:
                    headerLabelTMP.SetText($"Enemy Spawn Info ({RunManager.instance.levelsCompleted + 1})");
                    headerLabelTMP.fontSize = headerLabelFontSize * 0.7f;
                    headerLabelTMP.enableAutoSizing = false;
                    headerLabelTMP.rectTransform.sizeDelta = new Vector2(1000f, headerLabelTMP.rectTransform.sizeDelta.y);
                    break;
            }
            for (int i = 0, length = spawnHeaderObjectList.Count; i < length; i++)
            {
                spawnHeaderObjectList[i].SetActive(tab == Tab.Spawn);
            }
        }

        /// <summary>
        /// Coroutine for a tab switch. Saves the scroll position of the tab being left, waits three
        /// frames, rebuilds, waits three more and restores that tab's saved position. After each
        /// wait it quits if another switch replaced this one. Choosing the current tab only runs
        /// the callback.
        /// </summary>
        IEnumerator SelectTab(Tab tab, Action action = null)
        {
            if (this.tab == tab)
            {
                action?.Invoke();
                yield break;
            }

            switch (this.tab)
            {
                case Tab.Report:
                    reportBackupPosition = t_Scroller.localPosition.y;
                    reportHandleBackupPosition = t_Handle.localPosition.y;
                    break;
                case Tab.Strength:
                    strengthBackupPosition = t_Scroller.localPosition.y;
                    strengthHandleBackupPosition = t_Handle.localPosition.y;
                    break;
            }

            this.tab = tab;
            UpdateHeader();
            UpdateButtonTexts();
            yield return null;
            yield return null;
            yield return null;
            if (this.tab != tab) yield break;

            switch (tab)
            {
                case Tab.Report:
                    CreateEnemyReportPopup();
                    yield return null;
                    yield return null;
                    yield return null;
                    if (this.tab != tab) yield break;
                    if (reportBackupPosition.HasValue && reportHandleBackupPosition.HasValue)
                    {
                        t_Scroller.localPosition = new Vector3(t_Scroller.localPosition.x, reportBackupPosition.Value, t_Scroller.localPosition.z);
                        t_Handle.localPosition = new Vector3(t_Handle.localPosition.x, reportHandleBackupPosition.Value, t_Handle.localPosition.z);
                        enemyReportPopup.menuScrollBox.scrollHandle.transform.localPosition = t_Handle.localPosition;
                        REPOReflection.menuScrollBox_ScrollHandleTargetPosition.SetValue(enemyReportPopup.menuScrollBox, t_Handle.localPosition.y);
                    }
                    break;
                case Tab.Strength:
                    CreateStrengthPopup();
                    yield return null;
                    yield return null;
                    yield return null;
                    if (this.tab != tab) yield break;
                    if (strengthBackupPosition.HasValue && strengthHandleBackupPosition.HasValue)
                    {
                        t_Scroller.localPosition = new Vector3(t_Scroller.localPosition.x, strengthBackupPosition.Value, t_Scroller.localPosition.z);
                        t_Handle.localPosition = new Vector3(t_Handle.localPosition.x, strengthHandleBackupPosition.Value, t_Handle.localPosition.z);
                        enemyReportPopup.menuScrollBox.scrollHandle.transform.localPosition = t_Handle.localPosition;
                        REPOReflection.menuScrollBox_ScrollHandleTargetPosition.SetValue(enemyReportPopup.menuScrollBox, t_Handle.localPosition.y);
                    }
                    break;
                case Tab.Spawn:
                    CreateSpawnPopup();
                    yield return null;
                    yield return null;
                    yield return null;
                    break;
            }

            if (this.tab != tab) yield break;
            UpdateHeader();
            UpdateButtonTexts();
            action?.Invoke();
        }

        void UpdateButtonTexts()
        {
            if (btn_Report != null)
            {
                btn_Report.labelTMP.SetText(tab == Tab.Report ? "<color=orange>Report</color>" : "Report");
            }
            if (btn_Strength != null)
            {
                btn_Strength.labelTMP.SetText(tab == Tab.Strength ? "<color=orange>Strength</color>" : "Strength");
            }
            if (btn_Spawn != null)
            {
                btn_Spawn.labelTMP.SetText(tab == Tab.Spawn ? "<color=orange>Spawn</color>" : "Spawn");
            }
        }

        /// <summary>
        /// Sort order: tier, then case-insensitive English name, then ordinal resource path, so
        /// that equal names still get a stable order.
        /// </summary>
        static int CompareEnemyListRows(EnemyData.Data left, EnemyData.Data right)
        {
            int tier = left.tier.CompareTo(right.tier);
            if (tier != 0) return tier;
            int name = StringComparer.OrdinalIgnoreCase.Compare(left.englishName, right.englishName);
            return name != 0 ? name : StringComparer.Ordinal.Compare(left.resourcePath, right.resourcePath);
        }

        static int CompareStrengthListRows(EnemyData.Data left, EnemyData.Data right)
        {
            int strength = left.strength.CompareTo(right.strength);
            return strength != 0 ? strength : CompareEnemyListRows(left, right);
        }

        /// <summary>
        /// Replaces the stage list, rebuilding the prefab lookups and a fresh count table with all
        /// counts at 0. Duplicate ids make Dictionary.Add throw. Every sighting record's id is
        /// zeroed so that it is re-resolved against the new list.
        /// </summary>
        void SetStageEnemyCatalog(IEnumerable<EnemyData.Data> enemies)
        {
            stageEnemyList.Clear();
            stageEnemyList.AddRange(enemies);
            stageEnemyList.Sort(CompareEnemyListRows);
            stagePrefabIds.Clear();
            stageUniquePrefabIds.Clear();
            enemyCountTable.Clear();
            stageHasLegacyEnemies = false;
            foreach (EnemyData.Data data in stageEnemyList)
            {
                enemyCountTable.Add(data.id, new EnemyReportInfo { data = data });
                if (data.prefabName.Length == 0) stageHasLegacyEnemies = true;
                else
                {
                    // Prefab names might repeat with different internal names. Prefer that pair, but keep a unique prefab fallback.
                    if (!stagePrefabIds.TryAdd((data.prefabName, data.internalName), data.id)) stagePrefabIds[(data.prefabName, data.internalName)] = 0;
                    // Example: two rows sharing a prefab name but with different internal names
                    // keep distinct pair ids, while the name-only entry becomes 0.
                    if (!stageUniquePrefabIds.TryAdd(data.prefabName, data.id)) stageUniquePrefabIds[data.prefabName] = 0;
                }
            }
            foreach (AutoReportEnemy info in autoReportEnemies.Values) info.enemyId = 0;
        }
        /// <summary>
        /// Strips a trailing "(Clone)" and then tries the prefab-and-name pair, then the prefab
        /// name alone. A hit whose value is 0 returns -1 without trying further. Failing both,
        /// stages with legacy rows fall back to the built-in type, if that row has no resource
        /// path.
        /// </summary>
        int GetStageEnemyId(EnemyParent parent)
        {
            string prefabName = parent.name;
            if (prefabName.EndsWith("(Clone)", StringComparison.Ordinal)) prefabName = prefabName[..^"(Clone)".Length];
            if (stagePrefabIds.TryGetValue((prefabName, parent.enemyName ?? ""), out int mapped_id) || stageUniquePrefabIds.TryGetValue(prefabName, out mapped_id)) return mapped_id > 0 ? mapped_id : -1;
            return stageHasLegacyEnemies && EnemyData.GetEnemyType(parent) is EnemyData.Enemy known && enemyCountTable.TryGetValue((int)known, out EnemyReportInfo legacy) && legacy.data.resourcePath.Length == 0 ? (int)known : -1;
        }
        /// <summary>
        /// The HUD is always refreshed. The popup is rebuilt only when open on Report or Strength.
        /// </summary>
        void RefreshEnemyCatalogUi()
        {
            UpdateEnemyReportInfoText();
            if (!isOpen || enemyReportPopup == null) return;
            if (tab == Tab.Report) CreateEnemyReportPopup();
            else if (tab == Tab.Strength) CreateStrengthPopup();
        }
        /// <summary>
        /// Builds the full catalog once per director. It collects spawn prefabs from the three
        /// difficulty lists, waits for localization, and loads uncached prefabs one per frame. For
        /// each it reads tier, name, strength and id. A call made during loading sets a retry flag,
        /// and any scene change stops the load.
        /// </summary>
        internal async void EnsureEnemyCatalog()
        {
            EnemyDirector director = EnemyDirector.instance;
            RunManager run = RunManager.instance;
            if (run == null || director == null || ReferenceEquals(enemyCatalogAttempt, director)) return;
            if (!SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLevel()) return;
            if (enemyCatalogLoading)
            {
                retryEnemyCatalog = true;
                return;
            }
            enemyCatalogLoading = true;
            bool InSameScene() => this != null && RunManager.instance == run && EnemyDirector.instance == director;
            try
            {
                SortedDictionary<string, (int tier, PrefabRef prefab)> references = new(StringComparer.Ordinal);
                List<EnemySetup>[] difficulties = { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
                bool all_loaded = true;
                for (int index = 0; index < difficulties.Length; index++)
                {
                    if (difficulties[index] == null)
                    {
                        all_loaded = false;
                        continue;
                    }
                    foreach (EnemySetup enemy in difficulties[index])
                    {
                        // Only setups whose name starts with "Enemy - " are read. A setup with no
                        // spawn objects marks the load as incomplete.
                        if (enemy == null || !enemy.name.StartsWith("Enemy - ", StringComparison.Ordinal)) continue;
                        if (enemy.spawnObjects == null || enemy.spawnObjects.Count == 0)
                        {
                            all_loaded = false;
                            continue;
                        }
                        foreach (PrefabRef prefab in enemy.spawnObjects)
                        {
                            // Paths are unique and ordinally sorted, and the first difficulty list
                            // that holds a path gives its fallback tier.
                            if (prefab is null || string.IsNullOrEmpty(prefab.ResourcePath)) all_loaded = false;
                            else references.TryAdd(prefab.ResourcePath, (index + 1, prefab));
                        }
                    }
                }
                if (references.Count == 0) return;
                // Set only after finding references, so a director whose lists are still empty is
                // tried again on the next call.
                enemyCatalogAttempt = director;
                // Nothing to do when a complete load already covered exactly these paths.
                if (all_loaded && (enemyCatalogSources?.SetEquals(references.Keys) ?? false)) return;

                AsyncOperationHandle<LocalizationSettings> initialization = LocalizationSettings.InitializationOperation;
                while (!initialization.IsDone && InSameScene()) await Task.Yield();
                if (!InSameScene()) return;
                ILocalesProvider locales = LocalizationSettings.AvailableLocales;
                Locale english = locales?.GetLocale(new LocaleIdentifier("en"))
                    ?? locales?.GetLocale(new LocaleIdentifier("en-US"))
                    ?? locales?.GetLocale(new LocaleIdentifier("en-GB"));
                // Seeded from cached rows, so a known id goes to the first prefab of its type and
                // later duplicates get extra ids.
                HashSet<int> used_ids = new();
                foreach (EnemyData.Data row in loadedEnemyPrefabs.Values) used_ids.Add(row.id);
                foreach (KeyValuePair<string, (int tier, PrefabRef prefab)> entry in references)
                {
                    if (loadedEnemyPrefabs.ContainsKey(entry.Key) || nonEnemyPrefabs.Contains(entry.Key)) continue;
                    await Task.Yield();
                    if (!InSameScene()) return;
                    try
                    {
                        GameObject prefab = await LoadEnemyPrefab(run, entry.Key, entry.Value.prefab, InSameScene);
                        if (!InSameScene()) return;
                        if (prefab == null) { logger.LogWarning($"Could not load enemy prefab: {entry.Key}"); continue; }
                        EnemyParent parent = prefab.GetComponentInChildren<EnemyParent>(true);
                        if (parent == null) { nonEnemyPrefabs.Add(entry.Key); continue; }
                        EnemyData.Enemy? known = GetKnownEnemyType(parent, prefab, entry.Key);
                        // The parent's own difficulty wins. Otherwise the tier comes from the list
                        // where the path was found.
                        int tier = parent.difficulty switch { EnemyParent.Difficulty.Difficulty1 => 1, EnemyParent.Difficulty.Difficulty2 => 2, EnemyParent.Difficulty.Difficulty3 => 3, _ => entry.Value.tier };
                        // Name order: the localized English entry (or a registered prefab's own
                        // name), the built-in row's name for its type, then the enemy name, using
                        // the prefab name when that is blank or "Dinosaur".
                        string name = await ReadCatalogEnemyName(parent, english, InSameScene, entry.Key, prefab)
                            ?? (known.HasValue ? Array.Find(EnemyData.datas, row => row.enemy == known)?.englishName : null)
                            ?? (string.IsNullOrWhiteSpace(parent.enemyName) || parent.enemyName == "Dinosaur" ? prefab.name : parent.enemyName);
                        if (!InSameScene()) return;
                        int strength = GetRequiredStrength(parent);
                        // Example: the first prefab of a known type keeps that type's id. A second
                        // prefab of the same type gets nextExtraEnemyId, starting at 3001.
                        int id = known is not { } known_id || !used_ids.Add((int)known_id) ? nextExtraEnemyId++ : (int)known_id;
                        loadedEnemyPrefabs.Add(entry.Key, new EnemyData.Data(id, tier, strength, name, entry.Key, prefab.name, parent.enemyName ?? ""));
                    }
                    catch (Exception exception) { logger.LogWarning($"Could not read enemy data for {entry.Key}: {exception.Message}"); }
                }

                List<EnemyData.Data> loaded = new(loadedEnemyPrefabs.Values);
                foreach (string resource_path in references.Keys)
                    if (!loadedEnemyPrefabs.ContainsKey(resource_path) && !nonEnemyPrefabs.Contains(resource_path))
                        all_loaded = false;
                if (loaded.Count == 0) return;
                enemyCatalog = CompleteEnemyCatalog(loaded, all_loaded);
                enemyCatalogSources = all_loaded ? new HashSet<string>(references.Keys, StringComparer.Ordinal) : null;
                // In a level, the stage list set at reset or by the snapshot is kept. Only the
                // lobby and the shop refresh from the new catalog.
                if (!SemiFunc.RunIsLevel()) RefreshEnemyCatalogUi();
            }
            catch (Exception exception)
            {
                logger.LogWarning($"Could not read the enemy list: {exception.Message}");
            }
            finally
            {
                // Clears the loading flag and runs once more if a call came in during the load.
                enemyCatalogLoading = false;
                if (retryEnemyCatalog)
                {
                    retryEnemyCatalog = false;
                    if (this != null) EnsureEnemyCatalog();
                }
            }
        }
        /// <summary>
        /// A partial load is topped up with built-in rows whose ids are not taken yet. The result
        /// is sorted like the stage list.
        /// </summary>
        static EnemyData.Data[] CompleteEnemyCatalog(List<EnemyData.Data> enemies, bool all_loaded)
        {
            if (!all_loaded)
            {
                HashSet<int> ids = new(enemies.Select(row => row.id));
                foreach (EnemyData.Data row in EnemyData.datas) if (ids.Add(row.id)) enemies.Add(row);
            }
            enemies.Sort(CompareEnemyListRows);
            return enemies.ToArray();
        }
        /// <summary>
        /// Reads the English table entry without fallback, returning null for blanks and errors. A
        /// pending lookup is awaited through a TaskCompletionSource while polling the scene each
        /// frame. It gives up with null if the scene changes first.
        /// </summary>
        async Task<string> ReadEnemyName(LocalizedAsset asset, Locale locale, Func<bool> in_same_scene)
        {
            if (asset == null || locale == null) return null;
            try
            {
                LocalizedString reference = asset.stringReference;
                if (reference == null || reference.IsEmpty) return null;
                var operationHandle = LocalizationSettings.StringDatabase.GetTableEntryAsync(reference.TableReference, reference.TableEntryReference, locale, FallbackBehavior.DontUseFallback);
                if (operationHandle.IsDone) return string.IsNullOrWhiteSpace(operationHandle.Result.Entry?.Value) ? null : operationHandle.Result.Entry?.Value;
                var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                operationHandle.Completed += completed =>
                {
                    try
                    {
                        string value = completed.Result.Entry?.Value;
                        completion.SetResult(string.IsNullOrWhiteSpace(value) ? null : value);
                    }
                    catch (Exception exception)
                    {
                        completion.SetException(exception);
                    }
                };
                while (!completion.Task.IsCompleted && in_same_scene()) await Task.Yield();
                if (!in_same_scene()) return null;
                return await completion.Task;
            }
            catch (Exception exception) { logger.LogWarning(exception.Message); return null; }
        }
        /// <summary>
        /// Looks in the singleplayer pool, then the multiplayer resource cache, then loads
        /// asynchronously from the prefab's bundle or from Resources. Returns null if the scene
        /// changes during the load.
        /// </summary>
        static async Task<GameObject> LoadEnemyPrefab(RunManager run, string resource_path, PrefabRef reference, Func<bool> in_same_scene)
        {
            if (run.singleplayerPool.TryGetValue(resource_path, out UnityEngine.Object value) && value is GameObject cached && cached != null) return cached;
            GameObject networked = null;
            if ((run.multiplayerPool?.ResourceCache.TryGetValue(resource_path, out networked) ?? false) && networked != null) return networked;
            if (reference.Bundle != null)
            {
                AssetBundleRequest request = reference.Bundle.LoadAssetAsync<GameObject>(reference.resourcePath);
                while (!request.isDone && in_same_scene()) await Task.Yield();
                return in_same_scene() ? GetEnemyPrefabOrRegistered(request.asset, resource_path) : null;
            }
            ResourceRequest resource = Resources.LoadAsync<GameObject>(resource_path);
            while (!resource.isDone && in_same_scene()) await Task.Yield();
            return in_same_scene() ? GetEnemyPrefabOrRegistered(resource.asset, resource_path) : null;
        }
        /// <summary>
        /// Falls back to REPOLib's registered network prefab when the load gave no GameObject.
        /// </summary>
        static GameObject GetEnemyPrefabOrRegistered(UnityEngine.Object asset, string resource_path)
        {
            GameObject prefab = asset as GameObject;
            if (prefab != null) return prefab;
            return NetworkPrefabs.Prefabs.TryGetValue(resource_path, out GameObject registered) ? registered : null;
        }
        static bool IsRegisteredEnemyPrefab(string resource_path, GameObject prefab)
        {
            return NetworkPrefabs.Prefabs.TryGetValue(resource_path, out GameObject registered) && prefab == registered;
        }
        static EnemyData.Enemy? GetKnownEnemyType(EnemyParent parent, GameObject prefab, string resource_path)
        {
            // Registered prefabs receive fresh IDs.
            return IsRegisteredEnemyPrefab(resource_path, prefab) ? null : EnemyData.GetKnownEnemyType(parent.enemyName, prefab.name);
        }
        /// <summary>
        /// Registered prefabs with a non-blank enemy name use that name directly. All others read
        /// the localized name.
        /// </summary>
        Task<string> ReadCatalogEnemyName(EnemyParent parent, Locale locale, Func<bool> in_same_scene, string resource_path, GameObject prefab)
        {
            return IsRegisteredEnemyPrefab(resource_path, prefab) && !string.IsNullOrWhiteSpace(parent.enemyName)
                ? Task.FromResult(parent.enemyName)
                : ReadEnemyName(parent.enemyNameLocalized, locale, in_same_scene);
        }
        /// <summary>
        /// Smallest upgrade count s with 6 × (1 + 0.2s) ≥ grab force, or -1 for ungrabbable or
        /// invalid force. Example: force 9 gives ceil(2.5) = 3, and the checks keep 3 because 8.4
        /// &lt; 9 ≤ 9.6. A force of 6 or less gives 0.
        /// </summary>
        static int GetRequiredStrength(EnemyParent parent)
        {
            EnemyRigidbody body = parent.GetComponentInChildren<EnemyRigidbody>(true);
            GrabForce requirement = body == null ? null : body.grabForceNeeded;
            if (requirement == null || !float.IsFinite(requirement.amount) || requirement.amount < 0 || requirement.amount >= GRAB_FORCE_UNGRABBABLE || requirement.name.IndexOf("ungrabbable", StringComparison.OrdinalIgnoreCase) >= 0) return -1;
            double estimate = Math.Ceiling((requirement.amount / 6d - 1d) / GRAB_STRENGTH_PER_UPGRADE);
            if (estimate >= int.MaxValue) return -1;
            int strength = (int)Math.Max(0, estimate);
            // The two checks adjust the ceiling estimate by one step each way, to correct float
            // rounding against the exact threshold.
            if (strength > 0 && 6 * (1 + (strength - 1) * GRAB_STRENGTH_PER_UPGRADE) >= requirement.amount) strength--;
            if (6 * (1 + strength * GRAB_STRENGTH_PER_UPGRADE) < requirement.amount) strength++;
            return strength;
        }
        public static EnemyReport instance;
        /// <summary>
        /// Sets the static instance, moves the plugin object to the scene root and hides it, then
        /// patches and initializes.
        /// </summary>
        public void Awake()
        {
            instance = this;
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            Patch();
            Initialize();
            logger.LogDebug("Loaded EnemyReport V1.6.1 (own auto report notice)!");
        }

        Harmony harmony { get; set; }
        const float BASE_PITCH = 2.06f;
        const float ADD_PITCH = -0.06f;
        /// <summary>
        /// Applies every Harmony patch in this assembly under the plugin GUID. Failures are logged
        /// instead of thrown.
        /// </summary>
        void Patch()
        {
            try
            {
                harmony ??= new Harmony(Info.Metadata.GUID);
                harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }
        void Unpatch()
        {
            harmony?.UnpatchAll(harmony.Id);
        }
        void OnDestroy()
        {
            Unpatch();
        }

        /// <summary>
        /// Client receiver for confirmed reports. The report is checked against sender, version,
        /// stage token, a usable signed id, count range and auto-report fields, and the enemy must
        /// have a row.
        /// </summary>
        void OnEnemyReportEvent(EventData data)
        {
            if (!IsReportFromHost(data) || data.CustomData is not string json || JsonUtility.FromJson<EnemyReportData>(json) is not EnemyReportData report_data || report_data.protocolVersion != REPORT_PROTOCOL_VERSION || reportStageToken != report_data.stageToken || report_data.enemyId == 0 || report_data.enemyId == int.MinValue || report_data.confirmedCount is < 0 or > MAX_REPORT_COUNT || (report_data.isAutoReport && (report_data.enemyId < 0 || report_data.autoReportViewID <= 0)) || !enemyCountTable.ContainsKey(Mathf.Abs(report_data.enemyId))) return;
            ApplyConfirmedReport(report_data);
        }

        /// <summary>
        /// In singleplayer every report counts as the player's own.
        /// </summary>
        bool IsOwnReport(EnemyReportData report_data) => !SemiFunc.IsMultiplayer() || report_data.reporterActor == PhotonNetwork.LocalPlayer?.ActorNumber;

        /// <summary>
        /// Stores the confirmed count. Auto reports are dropped if their view ID was already
        /// registered. Only reports of the displayed kind with a changed count reach the notice.
        /// The player's own manual report skips the queue unless a mode notice is showing. Others
        /// show at once when idle and are queued otherwise.
        /// </summary>
        void ApplyConfirmedReport(EnemyReportData report_data)
        {
            int enemy_id = Mathf.Abs(report_data.enemyId);
            EnemyReportInfo info = enemyCountTable[enemy_id];
            if (report_data.isAutoReport)
            {
                if (!RegisterAutoReportTarget(report_data.autoReportViewID)) return;
                info.autoCount = report_data.confirmedCount;
            }
            else
            {
                info.manualCount = report_data.confirmedCount;
                UpdateManualReportButtons(info);
            }
            // Example: in manual mode, an auto report updates autoCount silently and the displayed
            // count stays manual.
            if (report_data.isAutoReport != autoReportMode || !report_data.countChanged) return;
            if (!report_data.isAutoReport && IsOwnReport(report_data) && !showingModeNotice)
            {
                // Drop queued notices for the same enemy so they do not restore a stale count after this one.
                for (int drained = enemyReportQueue.Count; drained > 0; drained--)
                {
                    EnemyReportData queued = enemyReportQueue.Dequeue();
                    if (Mathf.Abs(queued.enemyId) != enemy_id) enemyReportQueue.Enqueue(queued);
                }
                NotificateEnemyReport(report_data); return;
            }
            if (reportAnimation == EnemyReportAnimation.None) NotificateEnemyReport(report_data);
            else enemyReportQueue.Enqueue(report_data);
        }

        /// <summary>
        /// Shows the report's count, not the live table value, so queued notices step through
        /// counts in the order they were confirmed.
        /// </summary>
        void DisplayReportCount(EnemyReportData report_data)
        {
            EnemyReportInfo info = enemyCountTable[Mathf.Abs(report_data.enemyId)];
            info.SetDisplayedCount(report_data.confirmedCount);
            UpdateManualReportButtons(info);
            UpdateEnemyReportInfoText();
            int enemy_tier = info.data.tier;
            WriteDisplayedReportFiles(false, enemy_tier == 1, enemy_tier == 2, enemy_tier == 3);
        }

        /// <summary>
        /// The +1/-1 buttons are shown only in manual mode with a stage token. Plus is disabled at
        /// 99. Minus needs both the displayed count and the manual count above 0.
        /// </summary>
        void UpdateManualReportButtons(EnemyReportInfo info)
        {
            bool visible = reportStageToken.HasValue && !autoReportMode;
            if (info.plusButton != null)
            {
                info.plusButton.gameObject.SetActive(visible);
                info.plusButton.interactable = info.manualCount < MAX_REPORT_COUNT;
            }
            if (info.minusButton != null)
            {
                info.minusButton.gameObject.SetActive(visible);
                info.minusButton.interactable = info.reportCount > 0 && info.manualCount > 0;
            }
        }

        void NotificateEnemyReport(EnemyReportData report_data)
        {
            DisplayReportCount(report_data);
            ShowEnemyReportNotice(report_data);
        }

        /// <summary>
        /// Ends any mode notice and shows the next queued report, or goes idle when the queue is
        /// empty.
        /// </summary>
        void AdvanceReportNotice()
        {
            showingModeNotice = false;
            if (enemyReportQueue.Count > 0) NotificateEnemyReport(enemyReportQueue.Dequeue());
            else SetReportAnimation(EnemyReportAnimation.None);
        }
    }
}
