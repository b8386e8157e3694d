/*
 * Tests loading of the plugin from a config file and an asset bundle, and the turtle's moon entry
 * once it lands. Checked results are the written config, the Harmony patches, the fitted model
 * scale, the materials and the moon rarity. Each test first sets up config or bundle text through
 * the TurtleTest base, because loading reads them. It then calls w.LoadPlugin or LoadLandAndSpawn
 * and reads results back from Plugin.TurtleType's prefab, the moon's enemy list and the captured
 * Log.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using TurtleMod;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class LoadingTests : TurtleTest
{
    /// <summary>
    /// The prefab's Visual child holds the fitted model, so scale, position and materials are read
    /// from it.
    /// </summary>
    private static Transform Visual => Plugin.TurtleType.enemyPrefab.transform.Find("Visual");
    /// <summary>
    /// Inactive renderers are included; First throws if no renderer has the given name, which fails
    /// the test.
    /// </summary>
    private static Material MaterialOf(string part) =>
        Visual.gameObject.GetComponentsInChildren<Renderer>(true).First(r => r.name == part).sharedMaterials[0];

    /// <summary>
    /// An unpatched method has no patch info, and the null-conditional turns that into false;
    /// otherwise this is true only when the plugin's GUID is among the owners.
    /// </summary>
    private static bool Patched(System.Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains(Plugin.PluginGuid) == true;

    [Fact]
    public void Load_writes_the_config_fits_the_model_and_puts_a_spawning_turtle_on_the_moon()
    {
        TurtleAI turtle = LoadLandAndSpawn();

        Assert.Contains("Exploding Turtle loaded.", Log);
        Assert.True(Patched(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)) && Patched(typeof(EnemyAI), nameof(EnemyAI.HitEnemy)));
        string cfg = File.ReadAllText(ConfigFile);
        Assert.Contains("[Spawning]", cfg);
        Assert.Contains("## -1 = copy the Thumper's rarity on each moon.", cfg);
        Assert.Contains("RarityOverride = -1", cfg);
        // Counts setting lines, meaning lines that are not comments and contain " = ", so all 31
        // settings were written with their defaults.
        Assert.Equal(31, cfg.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Equal(0.01f, Visual.localScale.y, 4);
        // With the default override of -1, the turtle copies the Thumper's entry, which on the
        // test moon yields 60.
        Assert.Equal(60, w.Moon.Enemies.Single(e => e.enemyType == Plugin.TurtleType).rarity);
        // Standing Alice 5 units from the turtle along z puts exactly one scan node in range.
        w.Alice.transform.position = turtle.transform.position + new Vector3(0, 0, 5);
        ScanNodeProperties node = Assert.Single(w.Alice.Scan());
        Assert.Equal(("Turtle", "Danger: explodes!"), (node.headerText, node.subText));
    }

    [Fact]
    public void A_saved_SizeFraction_changes_the_fitted_height_and_the_agent()
    {
        Configure("[Size]\nSizeFraction = 0.3\n");
        w.LoadPlugin();

        // SizeFraction 0.3 gives a 0.6 height, matching the agent below, and the scale is that
        // height over 40.
        Assert.Equal(0.6f / 40f, Visual.localScale.y, 5);
        // The model's base stays level with the prefab root after fitting.
        Assert.Equal(0f, Visual.localPosition.y, 5);
        Assert.Equal(0.6f, Plugin.TurtleType.enemyPrefab.GetComponent<NavMeshAgent>().height, 5);
        Assert.Contains("SizeFraction = 0.3", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void A_missing_bundle_logs_the_error_and_applies_neither_patch()
    {
        UseBundle(null);
        w.LoadPlugin();

        Assert.Contains("[Error  :ExplodingTurtle] Could not load asset bundle", Log);
        Assert.DoesNotContain("Exploding Turtle loaded.", Log);
        Assert.False(Patched(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)));
        Assert.False(Patched(typeof(EnemyAI), nameof(EnemyAI.HitEnemy)));
    }

    [Fact]
    public void A_bundle_without_turtle3_takes_the_next_name_in_the_list()
    {
        // Renames turtle3 to turtle and adds a one-part turtle2 that is 10 units high; a scale of
        // 0.4 / 10 shows turtle2 was picked ahead of turtle.
        UseBundle(ShippedBundle.Replace("model turtle3", "model turtle") + "model turtle2\npart Shell - 0 5 0 10 10 10 ShellGreen\n");
        w.LoadPlugin();

        Assert.Equal(0.4f / 10f, Visual.localScale.y, 5);
        // A single mesh filter shows only turtle2's one Shell part was built.
        Assert.Single(Visual.gameObject.GetComponentsInChildren<MeshFilter>(true));
    }

    [Fact]
    public void A_missing_clip_only_warns()
    {
        UseBundle(ShippedBundle.Replace("clip boom 2.4", ""));
        w.LoadPlugin();

        Assert.Contains("[Warning:ExplodingTurtle] Bundle has no clip called 'boom'.", Log);
        Assert.Contains("Exploding Turtle loaded.", Log);
    }

    [Fact]
    public void MaterialFixer_carries_a_colour_over_and_takes_the_table_colour_of_one_without()
    {
        w.LoadPlugin();

        Material shell = MaterialOf("Shell"), head = MaterialOf("Head");
        Assert.Equal("HDRP/Lit", shell.shader.name);
        // Shell already has a colour, which survives the switch to HDRP/Lit.
        Assert.Equal(new Color(0.10f, 0.45f, 0.12f), shell.GetColor("_BaseColor"));
        Assert.Equal("Material.001", head.name);
        // Head has none, so it takes the table colour for its material name, in gamma space.
        Assert.Equal(new Color(0.068f, 0.799f, 0.000f).gamma, head.GetColor("_BaseColor"));
    }

    [Fact]
    public void MaterialFixer_leaves_materials_alone_without_HDRP_Lit()
    {
        // Removing the shader from the available set makes the lookup fail during loading.
        Shader.Available.Remove("HDRP/Lit");
        w.LoadPlugin();

        Assert.Contains("HDRP/Lit shader not found; leaving materials alone.", Log);
        Assert.Equal("Standard", MaterialOf("Shell").shader.name);
        // An untouched Standard material has no _BaseColor property.
        Assert.False(MaterialOf("Head").HasProperty("_BaseColor"));
    }
}

public class SpawnSyncTests : TurtleTest
{
    [Theory]
    [InlineData("RarityOverride = 500\n", true, 500)]
    [InlineData("RarityMultiplier = 1.25\n", true, 38)]
    [InlineData("FallbackRarity = 7\n", false, 7)]
    public void The_turtle_takes_the_override_else_the_Thumpers_rarity_times_the_multiplier_else_the_fallback(
        string setting, bool thumperOnMoon, int expected)
    {
        Configure("[Spawning]\n" + setting);
        // Only the fallback case removes the Thumper from the moon.
        if (!thumperOnMoon) w.Moon.Enemies.RemoveAll(e => e.enemyType == w.Thumper);
        w.LoadPlugin();
        w.Land();

        Assert.Equal(expected, w.Moon.Enemies.Single(e => e.enemyType == Plugin.TurtleType).rarity);
        Assert.Contains($"Turtle added to Practice Moon with rarity {expected}.", Log);
    }

    [Fact]
    public void Landing_again_keeps_one_turtle_entry()
    {
        w.LoadPlugin();
        w.Land();
        // A second landing must reuse the turtle's entry, so the moon keeps three enemies.
        w.Land(8);

        Assert.Single(w.Moon.Enemies, e => e.enemyType == Plugin.TurtleType);
        Assert.Equal(3, w.Moon.Enemies.Count);
    }
}
