/*
 * Tests the turtle's behaviour over simulated time. Covered are the Roaming, Still and Targeting
 * phase cycle and its speeds, which player it hunts, standing still while everyone is dead, the
 * periodic hello, the sway of model parts, and the GameRefs speed and audio-group lookups. Each
 * test configures phase timings, loads and spawns, then steps World.Run with an optional per-frame
 * callback. Afterwards it inspects positions, phases or AudioSource.Played.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TurtleMod;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Phase = TurtleMod.TurtleAI.Phase;

public class RoundTests : TurtleTest
{
    [Fact]
    public void The_turtle_roams_halts_hunts_an_inside_player_at_the_Hydrogere_speed_halts_and_roams_again()
    {
        Configure("[Phases]\nRoamSeconds = 5\nStillSeconds = 5\nTargetSeconds = 8\n");
        TurtleAI t = LoadLandAndSpawn();
        // Each entry covers a stretch of frames spent in one phase: its start time, the highest
        // speed seen and the position where it began.
        var runs = new List<(Phase phase, float start, float top, Vector3 from)>();
        Vector3 last = t.transform.position;
        World.Run(25f, () =>
        {
            // Speed per frame is the distance moved over World.FrameStep.
            float speed = (t.transform.position - last).magnitude / World.FrameStep;
            last = t.transform.position;
            // A phase change opens a new entry; otherwise only the top speed of the current one
            // grows.
            if (runs.Count == 0 || runs[^1].phase != World.PhaseOf(t)) runs.Add((World.PhaseOf(t), Time.time, 0f, last));
            else runs[^1] = (runs[^1].phase, runs[^1].start, Math.Max(runs[^1].top, speed), runs[^1].from);
            // Returning false lets all 25 seconds play out, unlike the callbacks below that return
            // a phase check.
            return false;
        });

        // 5 + 5 + 8 + 5 seconds fits inside 25, so exactly five phases appear.
        Assert.Equal(new[] { Phase.Roaming, Phase.Still, Phase.Targeting, Phase.Still, Phase.Roaming }, runs.Select(r => r.phase));
        // Both Still phases and the first Roam last about 5 seconds, with slack for frame steps.
        foreach (int i in new[] { 0, 1, 3 }) Assert.InRange(runs[i + 1].start - runs[i].start, 4.45f, 5.55f);
        Assert.Equal(8f, runs[3].start - runs[2].start, 1);
        // Rounded top speeds: roaming at 1.2, standing at 0, hunting at the Hydrogere speed.
        Assert.Equal(new[] { 1.2f, 0f, World.HydrogereSpeed, 0f }, runs.Take(4).Select(r => (float)Math.Round(r.top, 2)));
        // Ground gained along z during the 8 seconds of targeting.
        Assert.InRange(runs[3].from.z - runs[2].from.z, 28f, 31f);
    }

    [Fact]
    public void It_hunts_an_outside_player_when_no_inside_player_is_valid()
    {
        Configure("[Phases]\nRoamSeconds = 0.5\nStillSeconds = 0.5\n");
        TurtleAI t = LoadLandAndSpawn();
        // Killing Alice, Bob and Dana leaves only an outside player to hunt.
        foreach (var p in new[] { w.Alice, w.Bob, w.Dana }) p.KillPlayer();
        World.Run(3f, () => World.PhaseOf(t) == Phase.Targeting);
        float z = t.transform.position.z;
        World.Run(2f);

        // Over 2 seconds of hunting, the turtle moved 7 to 7.7 units toward lower z.
        Assert.InRange(z - t.transform.position.z, 7f, 7.7f);
    }

    [Fact]
    public void Nothing_roams_or_hunts_while_all_players_are_dead()
    {
        Configure("[Phases]\nRoamSeconds = 0.5\nStillSeconds = 0.5\n");
        TurtleAI t = LoadLandAndSpawn();
        foreach (var p in StartOfRound.Instance.allPlayerScripts) p.KillPlayer();
        Vector3 at = t.transform.position;
        World.Run(4f);

        // Exact equality: the turtle did not move at all.
        Assert.Equal(at, t.transform.position);
    }

    [Fact]
    public void Hello_plays_every_15_to_20_seconds_at_the_first_voice_range_else_at_the_fallback()
    {
        TurtleAI t = LoadLandAndSpawn();
        World.Run(44f);
        // Without Alice's voice source, later hellos must use the fallback range.
        w.Alice.currentVoiceChatAudioSource = null;
        World.Run(20f);

        var hellos = AudioSource.Played.Where(s => s.clip == "hello" && s.source == t.creatureVoice).ToList();
        Assert.Equal(3, hellos.Count);
        // The first gap is measured from time 0; 20.05 allows one frame of lag.
        for (int i = 0; i < 3; i++) Assert.InRange(hellos[i].time - (i == 0 ? 0f : hellos[i - 1].time), 15f, 20.05f);
        // The first two hellos copy the voice range of 2 to 45; the third, after the removal, uses
        // the fallback of 3 to 30.
        Assert.Equal(new[] { (2f, 45f), (2f, 45f), (3f, 30f) }, hellos.Select(h => (h.minDistance, h.maxDistance)));
    }

    [Fact]
    public void Parts_sway_while_it_walks_and_are_back_at_rest_when_it_stands_still()
    {
        Configure("[Phases]\nRoamSeconds = 5\n");
        TurtleAI t = LoadLandAndSpawn();
        var pose = new Func<Transform, (Vector3, Quaternion)>(x => (x.localPosition, x.localRotation));
        var rest = Plugin.TurtleType.enemyPrefab.transform.Find("Visual").GetComponentsInChildren<Transform>(true).Select(pose).ToList();
        // Compares the live turtle's Visual poses with the prefab's rest poses.
        Func<bool> atRest = () => t.transform.Find("Visual").GetComponentsInChildren<Transform>(true).Select(pose).SequenceEqual(rest);

        World.Run(2f);
        Assert.False(atRest());
        // Runs until the Still phase starts, then one more second so the parts can settle.
        World.Run(10f, () => World.PhaseOf(t) == Phase.Still);
        World.Run(1f);
        Assert.True(atRest());
    }

    [Theory]
    [InlineData(5f, 3.8f, 5f)]
    [InlineData(-1f, 3.8f, 3.8f)]
    [InlineData(-1f, 0.3f, 3.5f)]
    public void TargetSpeed_is_the_override_else_the_Hydrogere_speed_else_the_fallback_under_half(float setting, float hydrogere, float expected)
    {
        // Invariant formatting keeps a decimal point in the config whatever the culture.
        Configure(FormattableString.Invariant($"[Phases]\nTargetSpeedOverride = {setting}\n"));
        w.Hydrogere.enemyPrefab.GetComponent<NavMeshAgent>().speed = hydrogere;
        w.LoadPlugin();

        Assert.Equal(expected, GameRefs.TargetSpeed);
    }

    [Fact]
    public void EnemySfxGroup_is_the_Thumpers_SFX_group_once_found()
    {
        EnemyAI thumper = w.Thumper.enemyPrefab.GetComponent<EnemyAI>();
        AudioSource sfx = thumper.creatureSFX;
        // With the Thumper's SFX source cleared, there is no group to find yet.
        thumper.creatureSFX = null;
        Assert.Null(GameRefs.EnemySfxGroup);

        thumper.creatureSFX = sfx;
        TurtleAI t = LoadLandAndSpawn();
        // One short step lets the spawned turtle pick up the group on both sources.
        World.Run(0.1f);
        Assert.Same(w.ThumperSfx, t.creatureVoice.outputAudioMixerGroup);
        Assert.Same(w.ThumperSfx, t.creatureSFX.outputAudioMixerGroup);
    }
}
