/*
 * Declares the BepInEx config entries the mod reads and binds each to a section, key, default and
 * description. Every entry stays null until Bind runs, so Bind must come before any TurtleAI reads
 * a Value.
 */
using BepInEx.Configuration;

namespace TurtleMod;

internal static class TurtleConfig
{
    public static ConfigEntry<float> PlayerHeight;
    public static ConfigEntry<float> SizeFraction;
    public static ConfigEntry<float> ModelYaw;
    public static ConfigEntry<float> RoamSeconds;
    public static ConfigEntry<float> StillSeconds;
    public static ConfigEntry<float> TargetSeconds;
    public static ConfigEntry<float> RoamSpeed;
    public static ConfigEntry<float> TargetSpeedOverride;
    public static ConfigEntry<float> TargetSpeedFallback;
    public static ConfigEntry<float> ExplosionDelay;
    public static ConfigEntry<int> ExplosionDamage;
    public static ConfigEntry<float> KillRange;
    public static ConfigEntry<float> DamageRange;
    public static ConfigEntry<float> StepRadius;
    public static ConfigEntry<float> StepHeight;
    public static ConfigEntry<float> BoomMaxDistance;
    public static ConfigEntry<float> BoomVolume;
    public static ConfigEntry<float> HelloIntervalMin;
    public static ConfigEntry<float> HelloIntervalMax;
    public static ConfigEntry<float> HelloVolume;
    public static ConfigEntry<float> HelloRangeFallback;
    public static ConfigEntry<int> RarityOverride;
    public static ConfigEntry<int> FallbackRarity;
    public static ConfigEntry<float> PowerLevel;
    public static ConfigEntry<int> MaxCount;
    public static ConfigEntry<float> RarityMultiplier;
    public static ConfigEntry<float> HeadSwayDegrees;
    public static ConfigEntry<float> FootSwayFraction;
    public static ConfigEntry<float> FootLiftFraction;
    public static ConfigEntry<float> ShellRockDegrees;
    public static ConfigEntry<float> WalkCycleSpeed;

    /// <summary>
    /// ConfigFile.Bind returns the value saved in the config file when the key exists, and the
    /// given default otherwise.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        // With the defaults the turtle is 2.0 times 0.2, or 0.4 units tall; TickWalkAnimation
        // scales foot stride and lift by this product.
        PlayerHeight = c.Bind("Size", "PlayerHeight", 2.0f, "Height of a standing player in Unity units. Turtle height = this x SizeFraction.");
        SizeFraction = c.Bind("Size", "SizeFraction", 0.2f, "1/5 of a player = 0.2");
        ModelYaw = c.Bind("Size", "ModelYawOffset", 0f, "Degrees to rotate the model around Y if it faces the wrong way (try 90, 180, 270).");

        // EnterPhase jitters Roaming and Still by up to 10 percent; for example, 35 still seconds
        // gives 31.5 to 38.5. The Targeting duration is used exactly.
        RoamSeconds = c.Bind("Phases", "RoamSeconds", 25f, "Phase 1: how long the turtle wanders before standing still (+/-10% random).");
        StillSeconds = c.Bind("Phases", "StillSeconds", 35f, "Phase 1: how long the turtle stands its ground (+/-10% random).");
        TargetSeconds = c.Bind("Phases", "TargetSeconds", 90f, "Phase 2: how long it hunts before giving up (1:30).");
        RoamSpeed = c.Bind("Phases", "RoamSpeed", 1.2f, "Walking speed while roaming (Phase 1).");
        TargetSpeedOverride = c.Bind("Phases", "TargetSpeedOverride", -1f, "Phase 2 speed. -1 = copy the Hydrogere's speed automatically.");
        TargetSpeedFallback = c.Bind("Phases", "TargetSpeedFallback", 3.5f, "Phase 2 speed used if the Hydrogere's speed can't be read (check the log line 'Hydrogere speed').");

        // Used both as the fuse in ExplodeAfterFuse and, plus 0.6 seconds, as the wait before the
        // server kills the turtle.
        ExplosionDelay = c.Bind("Explosion", "DelaySeconds", 0.3f, "Time between being stepped on and the explosion.");
        ExplosionDamage = c.Bind("Explosion", "Damage", 120, "Damage dealt to players inside the damage range (players have 100 HP).");
        // KillRange, DamageRange and Damage are passed straight to Landmine.SpawnExplosion.
        KillRange = c.Bind("Explosion", "KillRange", 5.7f, "Landmine default is 5.7.");
        DamageRange = c.Bind("Explosion", "DamageRange", 6.0f, "Landmine default is 6 (the game caps the search at 6).");
        StepRadius = c.Bind("Explosion", "StepRadius", 0.55f, "Horizontal distance (feet to turtle) that counts as 'stepped on'.");
        // Upper bound, exclusive, of the vertical band checked by CheckForSteppedOn; the lower
        // bound is fixed at -0.6.
        StepHeight = c.Bind("Explosion", "StepHeight", 0.7f, "How high above the turtle a player's feet can be and still count. Jumping higher clears it.");
        BoomMaxDistance = c.Bind("Explosion", "BoomMaxDistance", 80f, "Max distance the boom can be heard from.");
        BoomVolume = c.Bind("Explosion", "BoomVolume", 1.2f, "Volume of boom.m4a/wav.");

        // NextHelloDelay raises the minimum to at least 1 second and the maximum to at least the
        // minimum.
        HelloIntervalMin = c.Bind("Hello", "IntervalMinSeconds", 15f, "Shortest gap between hello sounds while the turtle is alive in the facility.");
        HelloIntervalMax = c.Bind("Hello", "IntervalMaxSeconds", 20f, "Longest gap between hello sounds (each gap is random between min and max).");
        HelloVolume = c.Bind("Hello", "Volume", 1.0f, "Volume of the hello sound.");
        HelloRangeFallback = c.Bind("Hello", "RangeFallback", 30f, "Used only if the real proximity-chat range can't be read from a player.");

        RarityOverride = c.Bind("Spawning", "RarityOverride", -1, "-1 = copy the Thumper's rarity on each moon. 0 or more = force this rarity everywhere (e.g. 500 to test).");
        PowerLevel = c.Bind("Spawning", "PowerLevel", 1f, "Spawn power (enemy budget) each turtle uses. Thumper is 3. Lower = more turtles fit.");
        MaxCount = c.Bind("Spawning", "MaxCount", 3, "Most turtles that can exist at the same time.");
        RarityMultiplier = c.Bind("Spawning", "RarityMultiplier", 2f, "Multiplies the Thumper's rarity on each moon. 2 = twice as likely to be picked.");
        FallbackRarity = c.Bind("Spawning", "FallbackRarity", 3, "Rarity on moons that don't list a Thumper.");

        // Applied whenever the turtle moves while Roaming or Targeting, and scaled by walkBlend
        // like the other amplitudes.
        HeadSwayDegrees = c.Bind("Animation", "HeadSwayDegrees", 16f, "Side-to-side head swing while hunting.");
        // Fraction of turtle height: 0.18 times 0.4 gives a peak swing of 0.072 units.
        FootSwayFraction = c.Bind("Animation", "FootSwayFraction", 0.18f, "How far each foot swings forward/back, as a fraction of turtle height.");
        // 0.08 times 0.4 gives a peak lift of 0.032 units.
        FootLiftFraction = c.Bind("Animation", "FootLiftFraction", 0.08f, "How far each foot lifts off the ground mid-step, as a fraction of turtle height.");
        // A value of 0 makes the shell rotation the identity, so no part rocks.
        ShellRockDegrees = c.Bind("Animation", "ShellRockDegrees", 5f, "How far the shell rocks side to side while walking (0 = off).");
        // Radians per second added to walkClock; 7 gives one stride cycle in about 0.9 seconds.
        WalkCycleSpeed = c.Bind("Animation", "WalkCycleSpeed", 7f, "Speed of the sway cycle.");
    }
}
