/*
 * Tests how enemies are named, ranked and listed: type lookup on bare parents, tiers and icon
 * resource names, the throw strength shown for odd grab forces, the ids and names the host puts in
 * its stage snapshot, and the config key that opens the popup. Snapshot rows are read with a
 * stride, five ints per row in Snapshot[1] and four strings in Snapshot[2], with the id and the
 * name first.
 */
using UnityEngine;
using Xunit;
using static EnemyReport.EnemyData;
using EnemyType = EnemyReport.EnemyData.Enemy;

namespace EnemyReport.Tests;

/// <summary>Name lookup, throw strength, the enemy catalog and the config.</summary>
public class CatalogTests : World
{
    /// <summary>
    /// A component with this type name and nothing else, used to show that a component on the
    /// object can decide the type.
    /// </summary>
    public class EnemyGnome : MonoBehaviour { }

    /// <summary>
    /// EnemyParent is added first so GetComponent finds it. A null enemy_name leaves the object
    /// name and the extra components to decide.
    /// </summary>
    static EnemyType? Lookup(string name, string enemy_name = null, params Type[] components)
    {
        EnemyParent parent = new GameObject(name, components.Prepend(typeof(EnemyParent)).ToArray()).GetComponent<EnemyParent>();
        parent.enemyName = enemy_name;
        return GetEnemyType(parent);
    }

    /// <summary>
    /// The Enemy - prefix, the (Clone) suffix and lower case with underscores are all accepted, and
    /// Head Grabber and Duck resolve through aliases. An enemyName beats the object name (Prop with
    /// Bang). Numeric names, Zombie and Trudge2 give null.
    /// </summary>
    [Fact]
    public void Name_lookup_takes_aliases_and_prefab_forms_and_rejects_numbers_and_unknown_names()
    {
        Assert.Equal(EnemyType.Headgrab, Lookup("Enemy - Head Grabber(Clone)"));
        Assert.Equal(EnemyType.ApexPredator, Lookup("Duck"));
        Assert.Equal(EnemyType.Gnome, Lookup("enemy_gnome"));
        Assert.Equal(EnemyType.Banger, Lookup("Prop", "Bang"));
        Assert.Null(Lookup("1001"));
        Assert.Null(Lookup("Enemy - 5", "2001"));
        Assert.Null(Lookup("Enemy - Zombie", "Zombie"));
        Assert.Null(Lookup("Trudge2"));
        Assert.Equal(EnemyType.Gnome, Lookup("Prop", null, typeof(EnemyGnome)));
    }

    /// <summary>
    /// The tier prefix follows the enum's numeric range. A value with no enum name, such as 1013,
    /// gets no tier prefix and becomes _1013.
    /// </summary>
    [Fact]
    public void Tiers_and_resource_names_follow_the_enum_ranges()
    {
        Assert.Equal("EnemyReport.Resources.Tier1_Gnome.png", EnemyType.Gnome.GetResourceName());
        Assert.Equal("EnemyReport.Resources.Tier2_Upscream.png", EnemyType.Upscream.GetResourceName());
        Assert.Equal("EnemyReport.Resources.Tier3_Reaper.png", EnemyType.Reaper.GetResourceName());
        Assert.Equal("EnemyReport.Resources._1013.png", ((EnemyType)1013).GetResourceName());
        Assert.True(EnemyType.Trudge.IsTier3() && !EnemyType.Trudge.IsTier2() && !EnemyType.Animal.IsTier1());
    }

    /// <summary>
    /// A force of 9.6 gives 3 and 9.61 gives 4, so the strength rounds up just past that boundary,
    /// and 5 gives 0 in orange. Huge, negative, NaN and infinite forces all show as Impossible.
    /// </summary>
    [Fact]
    public void Throw_strength_rounds_up_from_the_grab_force_and_marks_the_ungrabbable_impossible()
    {
        foreach ((string name, float force) in new[] { ("Exact", 9.6f), ("Above", 9.61f), ("Light", 5f), ("Huge", 666666f), ("Named", 9f), ("Negative", -1f), ("Undefined", float.NaN), ("Endless", float.PositiveInfinity) })
            setups.Add(StandInGame.CreateEnemySetup(name, EnemyParent.Difficulty.Difficulty1, name, force));
        // Named keeps an ordinary force of 9, so the Force Ungrabbable name on grabForceNeeded is
        // what makes it Impossible.
        setups.Last(setup => setup.name == "Enemy - Named").spawnObjects[0].Prefab.GetComponentInChildren<EnemyRigidbody>(true).grabForceNeeded.name = "Force Ungrabbable";
        Stage(kind: RunManager.LevelKind.Shop);
        Open();
        string screen = Screen();
        Assert.Contains("[T1] Exact</color> (<color=#808080>3</color>)", screen);
        Assert.Contains("[T1] Above</color> (<color=#808080>4</color>)", screen);
        Assert.Contains("[T1] Light</color> (<color=orange>0</color>)", screen);
        foreach (string name in new[] { "Huge", "Named", "Negative", "Undefined", "Endless" })
            Assert.Contains($"[T1] {name}</color> (<color=#808080>Impossible</color>)", screen);
    }

    /// <summary>
    /// The variant's prefab carries enemyName Animal, so it repeats a type already present at 1001
    /// and is given 3001. Registered Bowtie and then Slime follow at 3002 and 3003, and the Crate,
    /// which has no EnemyParent, gets no row.
    /// </summary>
    [Fact]
    public void Catalog_gives_registered_and_repeated_types_ids_from_3001_and_skips_non_enemies()
    {
        EnemySetup variant = StandInGame.CreateEnemySetup("Animal Variant", EnemyParent.Difficulty.Difficulty2, "Animal Variant", 9f);
        variant.spawnObjects[0].Prefab.GetComponent<EnemyParent>().enemyName = "Animal";
        Resources.assets["Props/Crate"] = new GameObject("Crate") { hideFlags = HideFlags.DontSave };
        setups.Add(variant);
        setups.Add(StandInGame.CreateEnemySetup("Bowtie", EnemyParent.Difficulty.Difficulty2, "Bowtie", 9f, registered: true));
        setups.Add(new EnemySetup { name = "Enemy - Crate", spawnObjects = { new PrefabRef { resourcePath = "Props/Crate" } } });
        StandInGame.JoinRoom(true, "Bob");
        Stage();
        Token();
        Assert.Equal(new[] { 5, 1001, 3001, 3002, 3003, 2004 }, ((int[])Snapshot[1]).Where((_, index) => index % 5 == 0));
        Assert.Equal(new[] { "Gnome", "Animal", "Animal Variant", "Bowtie", "Slime", "Huntsman" }, ((string[])Snapshot[2]).Where((_, index) => index % 4 == 0));
    }

    /// <summary>
    /// This prefab cannot be loaded, as the logged line below shows. The catalog then holds one row
    /// per EnemyData.datas entry plus one, and still includes 3001.
    /// </summary>
    [Fact]
    public void Catalog_fills_an_incomplete_load_with_the_built_in_rows()
    {
        setups.Add(new EnemySetup { name = "Enemy - Ghost", spawnObjects = { new PrefabRef { resourcePath = "Enemies/Enemy - Ghost" } } });
        StandInGame.JoinRoom(true, "Bob");
        Stage();
        Token();
        int[] ids = ((int[])Snapshot[1]).Where((_, index) => index % 5 == 0).ToArray();
        Assert.Equal(EnemyData.datas.Length + 1, ids.Length);
        Assert.Contains(3001, ids);
        Assert.Contains("Could not load enemy prefab: Enemies/Enemy - Ghost", log.ToString());
    }

    [Fact]
    public void Config_key_name_opens_the_popup_and_an_unknown_name_keeps_R()
    {
        Reload("[General]\nEnemy Report KeyCode Name = F5\n");
        Load(RunManager.LevelKind.Level, 1);
        Assert.Contains("HUD: [F5]: Open UI", Hud());
        Key(KeyCode.F5);
        Run(0.2f);
        Assert.Contains("Popup: Enemy Report", Screen());
        // Nope names no KeyCode, so the key falls back to R in the HUD hint.
        Reload("[General]\nEnemy Report KeyCode Name = Nope\n");
        Load(RunManager.LevelKind.Level, 1);
        Assert.Contains("HUD: [R]: Open UI", Hud());
    }
}
