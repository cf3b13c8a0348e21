using System.Collections.Generic;
using HarmonyLib;
using MenuLib;
using Photon.Pun;

namespace EnemyReport
{
    /// <summary>
    /// Runs on every peer once a level, the shop or the lobby is generated.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDone))]
    internal static class GenerateDonePatch
    {
        static void Postfix()
        {
            EnemyReport.instance.ResetEnemyReportInfo();
        }
    }

    /// <summary>
    /// The spawn RPC's timestamp is the same on host and clients, so it can key a spawn in the
    /// (viewId, spawnTime) pairs. It is 0 in single player.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.SpawnRPC))]
    internal static class SpawnPatch
    {
        static void Postfix(EnemyParent __instance, PhotonMessageInfo _info)
        {
            EnemyReport.instance.ResetAutoReportEnemy(__instance, _info.SentServerTimestamp);
        }
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.DespawnRPC))]
    internal static class DespawnPatch
    {
        static void Postfix(EnemyParent __instance, PhotonMessageInfo _info)
        {
            EnemyReport.instance.EndAutoReportEnemy(__instance, _info.SentServerTimestamp);
        }
    }

    /// <summary>
    /// The enemies that one EnemySpawn call adds, such as a group of Gnomes, form one spawn group:
    /// the prefix keeps the count, and the postfix hands one new group to the new entries.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.EnemySpawn))]
    internal static class EnemySpawnPatch
    {
        static void Prefix(out int __state)
        {
            __state = EnemyDirector.instance.enemiesSpawned.Count;
        }

        static void Postfix(int __state)
        {
            object group = new();
            List<EnemyParent> spawned = EnemyDirector.instance.enemiesSpawned;
            for (int index = __state; index < spawned.Count; index++)
            {
                EnemyReport.instance.RememberAutoReportSpawnGroup(spawned[index], group);
            }
        }
    }

    /// <summary>
    /// The escape menu's "Enemy Report" button opens the popup in menu position.
    /// </summary>
    internal static class EscapeMenuButton
    {
        internal static void Register()
        {
            MenuAPI.AddElementToEscapeMenu(parent => MenuAPI.CreateREPOButton("Enemy Report", () => EnemyReport.instance.OpenEnemyReportPopup(true), parent));
        }
    }
}
