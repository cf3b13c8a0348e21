/*
 * Classifies game enemies into three tiers, resolves a spawned enemy object to one of them, and
 * builds TextMeshPro rich-text for a strength report and a spawn-count table. Enemy values sit in
 * numeric bands (from 1, 1001 and 2001), so each tier test is a range comparison. GetEnemyType
 * tries the prefab name, then the enemy name, then child MonoBehaviour type names; each name is
 * normalized and matched against an alias table or the enum names. Data rows in datas pair each
 * enemy with a strength threshold, and UpdateTexts compares it with
 * EnemyReport.instance.selfStrength. SpawnData highlights the row whose stage range contains the
 * current level.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnemyReport
{    
    public static class EnemyData
    {
        /* リソースのパス生成 */
        public static string GetResourceName(this Enemy _this)
        {
            // A value outside all three tiers, such as None, leaves the prefix empty; Chef gives
            // "EnemyReport.Resources.Tier2_Chef.png".
            string tier_name = "";
            if (IsTier1(_this)) { tier_name = "Tier1"; }
            else if (IsTier2(_this)) { tier_name = "Tier2"; }
            else if (IsTier3(_this)) { tier_name = "Tier3"; }
            return string.Format("EnemyReport.Resources.{0}_{1}.png", tier_name, _this.ToString());
        }

        /// <summary>
        /// The bounds are the first and last enum members of each band, so a member added after
        /// Tick, Upscream or Trudge needs the matching bound moved.
        /// </summary>
        public static bool IsTier1(this Enemy _this) => _this >= Enemy.ApexPredator && _this <= Enemy.Tick;
        public static bool IsTier2(this Enemy _this) => _this >= Enemy.Animal && _this <= Enemy.Upscream;
        public static bool IsTier3(this Enemy _this) => _this >= Enemy.Clown && _this <= Enemy.Trudge;

        /// <summary>
        /// Keys are case-insensitive and must already be in normalized form: no spaces, hyphens,
        /// underscores or leading "Enemy", because lookups use the name after TryGetEnemyType
        /// strips those. Several keys may map to one enemy, as Head and HeadController both do.
        /// </summary>
        private static readonly Dictionary<string, Enemy> enemyAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Duck", Enemy.ApexPredator },
            { "Tricycle", Enemy.Bella },
            { "CeilingEye", Enemy.Peeper },
            { "ThinMan", Enemy.ShadowChild },
            { "SlowMouth", Enemy.Spewer },
            { "Bang", Enemy.Banger },
            { "Tumbler", Enemy.Chef },
            { "Spinny", Enemy.Gambit },
            { "HeadGrabber", Enemy.Headgrab },
            { "HiddenOld", Enemy.Hidden },
            { "Floater", Enemy.Mentalist },
            { "ValuableThrower", Enemy.Rugrat },
            { "Beamer", Enemy.Clown },
            { "BombThrower", Enemy.CleanupCrew },
            { "Head", Enemy.Headman },
            { "HeadController", Enemy.Headman },
            { "Hunter", Enemy.Huntsman },
            { "Shadow", Enemy.Loom },
            { "Snatcher", Enemy.Pony },
            { "Runner", Enemy.Reaper },
            { "SlowWalker", Enemy.Trudge },
        };

        private static bool TryGetEnemyType(string name, out Enemy enemy)
        {
            enemy = default;
            if (string.IsNullOrEmpty(name)) { return false; }

            // For example, "Enemy - Slow Walker(Clone)" becomes "EnemySlowWalker", then
            // "SlowWalker" once the prefix is cut, which the alias table maps to Trudge.
            name = name.Replace("(Clone)", "").Replace(" ", "").Replace("-", "").Replace("_", "");
            if (name.StartsWith("Enemy", StringComparison.OrdinalIgnoreCase))
            {
                // Five is the length of "Enemy"; the prefix test ignores case, so "enemyRunner" is
                // cut too.
                name = name.Substring(5);
            }

            // Aliases are tried before enum names. Enum.TryParse also accepts numeric text, so the
            // name check rejects it: "1001" parses to Animal, but GetName returns "Animal", not
            // "1001". An undefined number such as "5000" gets a null name and fails too.
            return enemyAliases.TryGetValue(name, out enemy)
                || (Enum.TryParse<Enemy>(name, true, out enemy) && string.Equals(Enum.GetName(typeof(Enemy), enemy), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static Enemy? GetKnownEnemyType(string enemy_name, string prefab_name)
        {
            // The prefab name is tried first, so it wins when both names resolve to different
            // enemies.
            if (TryGetEnemyType(prefab_name, out Enemy enemy) || TryGetEnemyType(enemy_name, out enemy))
            {
                return enemy;
            }

            return null;
        }

        /// <summary>
        /// Returns null when neither name nor any component type matches; the first matching
        /// component in GetComponentsInChildren order decides the result.
        /// </summary>
        public static Enemy? GetEnemyType(EnemyParent parent)
        {
            if (GetKnownEnemyType(parent.enemyName, parent.name) is Enemy enemy)
            {
                return enemy;
            }

            // Passing true includes components on inactive children.
            foreach (MonoBehaviour component in parent.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Unity's overloaded equality makes destroyed components compare equal to null, so
                // they are skipped.
                if (component == null)
                {
                    continue;
                }

                string component_name = component.GetType().Name;
                // This prefix test is case-sensitive, unlike the one inside TryGetEnemyType; for
                // example, a type named EnemyRunner reaches the alias "Runner" and gives Reaper.
                if (!component_name.StartsWith("Enemy", StringComparison.Ordinal))
                {
                    continue;
                }

                if (TryGetEnemyType(component_name, out Enemy named_enemy))
                {
                    return named_enemy;
                }
            }

            return null;
        }

        /// <summary>
        /// A strength of -1 is shown as "Impossible" and is never highlighted. Rows without a third
        /// argument use the enum name as their display name.
        /// </summary>
        public static Data[] datas = new Data[]
        {
            new Data(Enemy.ApexPredator, -1, "Apex Predator"),
            new Data(Enemy.Bella, 9),
            new Data(Enemy.BirthdayBoy, 4, "Birthday Boy"),
            new Data(Enemy.Elsa, -1),
            new Data(Enemy.Gnome, 0),
            new Data(Enemy.Peeper, -1),
            new Data(Enemy.ShadowChild, 9, "Shadow Child"),
            new Data(Enemy.Spewer, 4),
            new Data(Enemy.Tick, -1),

            new Data(Enemy.Animal, 4),
            new Data(Enemy.Banger, 0),
            new Data(Enemy.Bowtie, 7),
            new Data(Enemy.Chef, 9),
            new Data(Enemy.Gambit, 9),
            new Data(Enemy.Headgrab, 4),
            new Data(Enemy.HeartHugger, 9, "Heart Hugger"),
            new Data(Enemy.Hidden, 4),
            new Data(Enemy.Mentalist, 4),
            new Data(Enemy.Oogly, 9),
            new Data(Enemy.Rugrat, 4),
            new Data(Enemy.Upscream, 4),

            new Data(Enemy.Clown, 13),
            new Data(Enemy.CleanupCrew, 13, "Cleanup Crew"),
            new Data(Enemy.Headman, 13),
            new Data(Enemy.Huntsman, 9),
            new Data(Enemy.Loom, 13),
            new Data(Enemy.Pony, 9),
            new Data(Enemy.Reaper, 9),
            new Data(Enemy.Robe, 13),
            new Data(Enemy.Trudge, 13),
        };

        /// <summary>
        /// Members inside a band count up by one, so the explicit 2007 on Reaper equals the value
        /// it would get anyway and keeps Robe and Trudge at 2008 and 2009.
        /// </summary>
        public enum Enemy
        {
            None,

            // Tier1
            ApexPredator = 1,
            Bella,
            BirthdayBoy,
            Elsa,
            Gnome,
            Peeper,
            ShadowChild,
            Spewer,
            Tick,

            // Tier2
            Animal = 1001,
            Banger,
            Bowtie,
            Chef,
            Gambit,
            Headgrab,
            HeartHugger,
            Hidden,
            Mentalist,
            Oogly,
            Rugrat,
            Upscream,

            // Tier3
            Clown = 2001,
            CleanupCrew,
            Headman,
            Huntsman,
            Loom,
            Pony,
            Reaper = 2007,
            Robe,
            Trudge,
        }

        /// <summary>
        /// One report row: fixed identity fields plus optional labels that UpdateTexts rewrites.
        /// </summary>
        public class Data
        {
            public Enemy enemy { get; private set; }
            public int id { get; }
            public int tier { get; }
            public int strength { get; private set; }
            public string englishName { get; }
            public string resourcePath { get; }
            public string prefabName { get; }
            public string internalName { get; }

            public TMPro.TextMeshProUGUI strengthLabelTMP = null;
            public TMPro.TextMeshProUGUI strengthTitleLabelTMP = null;

            public Data(Enemy enemy, int strength)
                : this(enemy, strength, enemy.ToString()) { }

            /// <summary>
            /// The tier falls to 3 for anything not in Tier1 or Tier2, including None. Resource
            /// path, prefab name and internal name are passed as empty strings.
            /// </summary>
            internal Data(Enemy enemy, int strength, string english_name)
                : this((int)enemy, IsTier1(enemy) ? 1 : IsTier2(enemy) ? 2 : 3, strength, english_name, "", "", "") { }

            // id, tier, strength, enemy name, resource path
            internal Data(int id, int tier, int strength, string english_name, string resource_path, string prefab_name, string internal_name)
            {
                this.id = id;
                this.tier = tier;
                this.strength = strength;
                this.englishName = english_name;
                this.resourcePath = resource_path;
                this.prefabName = prefab_name;
                this.internalName = internal_name;
                // An id with no matching member leaves enemy at None (0).
                this.enemy = Enum.IsDefined(typeof(Enemy), id) ? (Enemy)id : default(Enemy);
            }

            /// <summary>
            /// Returns a cyan hex code for tier 1, yellow for tier 2 and red for every other tier.
            /// </summary>
            internal string GetTierColor()
            {
                if (tier == 1) { return "#00FFFF"; }
                if (tier == 2) { return "yellow"; }
                return "red";
            }

            public string GetEnemyName()
            {
                // For example, Chef gives "<color=yellow>[T2] Chef</color>".
                return string.Format("<color={0}>[T{1}] {2}</color>", GetTierColor(), tier, englishName);
            }

            internal string GetStrengthValue(int self_strength)
            {
                // Orange means the player's strength reaches the threshold: threshold 9 with self
                // 9 is orange, with self 4 it is gray. The cast to object gives the int and string
                // branches a common type.
                bool higher = (strength >= 0 && self_strength >= strength);
                return string.Format("{0}{1}</color>",
                    (higher ? "<color=orange>" : "<color=#808080>"),
                    (strength >= 0 ? (object)strength : "Impossible")
                );
            }

            public void UpdateTexts()
            {
                // Needs EnemyReport.instance to be set; either label may be null and is then left
                // alone.
                string value = GetStrengthValue(EnemyReport.instance.selfStrength);

                if (strengthLabelTMP != null)
                {
                    strengthLabelTMP.SetText(GetEnemyName() + " (" + value + ")");
                }

                if (strengthTitleLabelTMP != null)
                {
                    strengthTitleLabelTMP.SetText("<color=white>Strength: " + value + "</color>");
                }
            }
        }

        /// <summary>
        /// One row of the spawn table: a stage range and how many enemies of each tier it spawns. A
        /// stageMax of int.MaxValue means the range has no upper end.
        /// </summary>
        public class SpawnData
        {
            public int stageMin { get; private set; }
            public int stageMax { get; private set; }
            public int tier1Num { get; private set; }
            public int tier2Num { get; private set; }
            public int tier3Num { get; private set; }
            public TMPro.TextMeshProUGUI spawnLevelText { get; private set; } = null;
            public TMPro.TextMeshProUGUI spawnTier1Text { get; private set; } = null;
            public TMPro.TextMeshProUGUI spawnTier2Text { get; private set; } = null;
            public TMPro.TextMeshProUGUI spawnTier3Text { get; private set; } = null;

            public SpawnData(int stage_min, int stage_max, int tier1_num, int tier2_num, int tier3_num)
            {
                this.stageMin = stage_min;
                this.stageMax = stage_max;
                this.tier1Num = tier1_num;
                this.tier2Num = tier2_num;
                this.tier3Num = tier3_num;
            }

            /// <summary>
            /// Nothing is displayed until this has been called, because UpdateText skips null
            /// labels.
            /// </summary>
            public void SetSpawnText(TMPro.TextMeshProUGUI spawn_level_text, TMPro.TextMeshProUGUI spawn_tier1_text, TMPro.TextMeshProUGUI spawn_tier2_text, TMPro.TextMeshProUGUI spawn_tier3_text)
            {
                this.spawnLevelText = spawn_level_text;
                this.spawnTier1Text = spawn_tier1_text;
                this.spawnTier2Text = spawn_tier2_text;
                this.spawnTier3Text = spawn_tier3_text;
            }

            public void UpdateText()
            {
                // levelsCompleted counts finished levels, so with none completed the current level
                // is 1.
                int current_level = RunManager.instance.levelsCompleted + 1;

                bool hit = false;

                if (this.spawnLevelText != null)
                {
                    string column;
                    // Three layouts: a single stage "5", an open range "10-", or a closed range
                    // "3-5". With range 3 to 5 and current level 4, the closed branch shows "3-5"
                    // in orange and sets hit.
                    if (this.stageMin == this.stageMax)
                    {
                        column = string.Format("<color=#808080>{0}</color>", this.stageMin);
                        if (current_level == this.stageMin)
                        {
                            column = string.Format("<color=orange>{0}</color>", this.stageMin);
                            hit = true;
                        }
                    }
                    else
                    {
                        if (this.stageMax == int.MaxValue)
                        {
                            column = string.Format("<color=#808080>{0}-</color>", this.stageMin);
                            if (current_level >= this.stageMin)
                            {
                                column = string.Format("<color=orange>{0}-</color>", this.stageMin);
                                hit = true;
                            }
                        }
                        else
                        {
                            column = string.Format("<color=#808080>{0}-{1}</color>", this.stageMin, this.stageMax);
                            if (current_level >= this.stageMin && current_level <= this.stageMax)
                            {
                                column = string.Format("<color=orange>{0}-{1}</color>", this.stageMin, this.stageMax);
                                hit = true;
                            }
                        }
                    }

                    this.spawnLevelText.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Right;
                    this.spawnLevelText.fontSize = 32;
                    this.spawnLevelText.SetText(column);
                }

                // hit is only set inside the level-label block, so when spawnLevelText is null
                // every tier count stays gray.
                if (this.spawnTier1Text != null)
                {
                    string column = (hit ? string.Format("<color=orange>{0}</color>", this.tier1Num) :
                        string.Format("<color=#808080>{0}</color>", this.tier1Num));

                    this.spawnTier1Text.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
                    this.spawnTier1Text.fontSize = 32;
                    this.spawnTier1Text.SetText(column);
                }

                if (this.spawnTier2Text != null)
                {
                    string column = (hit ? string.Format("<color=orange>{0}</color>", this.tier2Num) :
                        string.Format("<color=#808080>{0}</color>", this.tier2Num));

                    this.spawnTier2Text.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
                    this.spawnTier2Text.fontSize = 32;
                    this.spawnTier2Text.SetText(column);
                }

                if (this.spawnTier3Text != null)
                {
                    string column = (hit ? string.Format("<color=orange>{0}</color>", this.tier3Num) :
                        string.Format("<color=#808080>{0}</color>", this.tier3Num));

                    this.spawnTier3Text.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
                    this.spawnTier3Text.fontSize = 32;
                    this.spawnTier3Text.SetText(column);
                }
            }
        }
    }
}
