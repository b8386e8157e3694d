using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TurtleMod;

/// <summary>
/// Prefix on RoundManager.LoadNewLevel, so every landing puts the turtle on the moon's indoor list
/// exactly once. Its rarity is RarityOverride when that is 0 or more, else the Thumper's rarity on
/// that moon times RarityMultiplier, else FallbackRarity on moons without a Thumper.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
internal static class TurtleSpawnSync
{
    [HarmonyPrefix]
    private static void Prefix(SelectableLevel newLevel)
    {
        if (Plugin.TurtleType == null || newLevel == null) return;
        // A moon landed on before still lists the turtle, so the old entry goes first.
        newLevel.Enemies.RemoveAll(e => e.enemyType == Plugin.TurtleType);

        int rarity = TurtleConfig.RarityOverride.Value;
        if (rarity < 0)
        {
            SpawnableEnemyWithRarity thumper = newLevel.Enemies.FirstOrDefault(e =>
                e.enemyType != null && e.enemyType.enemyName == GameRefs.ThumperName);
            rarity = thumper != null
                ? Mathf.RoundToInt(thumper.rarity * TurtleConfig.RarityMultiplier.Value)
                : TurtleConfig.FallbackRarity.Value;
        }

        newLevel.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Plugin.TurtleType, rarity = rarity });
        Plugin.Log.LogInfo($"Turtle added to {newLevel.PlanetName} with rarity {rarity}.");
    }
}
