/*
 * xUnit tests that drive the plug-in through World: each one loads it, lands, spawns a turtle,
 * advances simulated seconds with World.Run, then asserts on booms counted per peer, on players'
 * health and death, and on whether objects still exist on host and client.
 */
using System;
using System.Linq;
using TurtleMod;
using UnityEngine;
using Xunit;

public class DetonationTests : TurtleTest
{
    /// <summary>
    /// The cases bracket the trigger limits: 0.5 m across and 0.3 m up sets it off, while 0.8 m up
    /// or 0.6 m across does not. The configured radius therefore lies between 0.5 and 0.6 m, and
    /// the height between 0.3 and 0.8 m.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 0.3f, 1)]
    [InlineData(0.3f, 0.8f, 0)]
    [InlineData(0.6f, 0f, 0)]
    public void A_player_within_StepRadius_and_below_StepHeight_sets_it_off(float across, float up, int booms)
    {
        TurtleAI t = LoadLandAndSpawn();
        World.Run(1.1f);
        // The callback puts Alice back at the offset from the turtle each time it is called, so
        // she stays at that offset even if the turtle moves.
        World.Run(1f, () => { w.Alice.transform.position = t.transform.position + new Vector3(across, up, 0); return false; });

        Assert.Equal(booms, Booms(w.Host));
    }

    [Fact]
    public void A_shovel_hit_on_its_hitbox_sets_it_off_and_a_hit_on_another_enemy_does_not()
    {
        TurtleAI t = LoadLandAndSpawn();
        // The shovel hit goes to some other spawned enemy first, to show that only a hit on the
        // turtle counts.
        RoundManager.Instance.SpawnedEnemies.First(e => e != t).HitEnemy(1, w.Alice, true, -1);
        World.Run(1f);
        Assert.Equal(0, Booms(w.Host));

        World.Hit(t, w.Alice);
        World.Run(1f);
        Assert.Equal(1, Booms(w.Host));
    }

    [Fact]
    public void The_explosion_kills_inside_KillRange_hurts_inside_DamageRange_and_spares_the_rest()
    {
        // With Damage 50, Alice on the turtle must die, Bob at 5.85 m must drop from 100 to 50,
        // and Carl outside must keep 100.
        Configure("[Phases]\nRoamSeconds = 0.5\n[Explosion]\nDamage = 50\n");
        TurtleAI t = LoadLandAndSpawn();
        World.Run(1.1f);
        w.Bob.transform.position = t.transform.position + new Vector3(5.85f, 0, 0);
        w.Alice.transform.position = t.transform.position;
        World.Run(1f);

        Assert.Equal((true, 50, 100), (w.Alice.isPlayerDead, w.Bob.health, w.Carl.health));
        GameObject explosion = Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "Explosion(Clone)");
        Assert.All(explosion.GetComponentsInChildren<AudioSource>(true), a => Assert.True(a.mute && !a.enabled));
        World.Run(10f);
        // A destroyed object compares equal to null, so this passes once the explosion has been
        // destroyed within those 10 s.
        Assert.True(explosion == null);
    }

    [Fact]
    public void The_server_kills_the_turtle_after_the_fuse_then_despawns_it()
    {
        TurtleAI t = LoadLandAndSpawn();
        ulong id = t.NetworkObjectId;
        TurtleAI copy = w.OnClient<TurtleAI>(t);
        World.Run(0.1f);
        World.Hit(t, w.Alice);
        World.Run(1f);
        // One second after the hit, the turtle is marked dead but not yet destroyed. After one
        // more second, both peers' objects are destroyed and the host no longer lists the id.
        Assert.True(t.isEnemyDead && t != null);

        World.Run(1f);
        Assert.True(t == null && copy == null);
        Assert.False(w.Host.SpawnManager.SpawnedObjects.ContainsKey(id));
    }
}

public class MultiplayerTests : TurtleTest
{
    /// <summary>
    /// The body is a leading 1 byte, then the 8 bytes BitConverter gives for the id, then a
    /// trailing 0 byte.
    /// </summary>
    private static byte[] Detonate(ulong id) => new byte[] { 1 }.Concat(BitConverter.GetBytes(id)).Append((byte)0).ToArray();

    [Fact]
    public void A_phase_change_reaches_the_clients_copy()
    {
        Configure("[Phases]\nRoamSeconds = 1\n");
        TurtleAI t = LoadLandAndSpawn();
        World.Run(2f);

        Assert.Equal(TurtleAI.Phase.Still, World.PhaseOf(w.OnClient<TurtleAI>(t)));
    }

    [Fact]
    public void The_client_plays_its_own_detonation_whose_explosion_hurts_its_own_player()
    {
        TurtleAI t = LoadLandAndSpawn();
        World.Run(0.1f);
        w.Dana.transform.position = t.transform.position + new Vector3(0, 0, -3);
        World.Hit(t, w.Alice);
        World.Run(1f);

        Assert.Equal(1, Booms(w.Client));
        Assert.True(w.Dana.isPlayerDead);
    }

    [Fact]
    public void A_message_from_a_client_or_for_an_unknown_id_is_dropped()
    {
        TurtleAI t = LoadLandAndSpawn();
        World.Run(0.1f);
        var client = w.Client.CustomMessagingManager;
        // Delivered as if from sender 1, this message must be ignored, as must the next one, which
        // names an id 100 past the turtle's. Only the later message from sender 0 with the real id
        // plays a boom, and only on the client.
        client.Deliver("ExplodingTurtle.Msg", 1, Detonate(t.NetworkObjectId));
        client.Deliver("ExplodingTurtle.Msg", 0, Detonate(t.NetworkObjectId + 100));
        World.Run(1f);
        Assert.Equal(0, Booms(w.Client));

        client.Deliver("ExplodingTurtle.Msg", 0, Detonate(t.NetworkObjectId));
        World.Run(1f);
        Assert.Equal((1, 0), (Booms(w.Client), Booms(w.Host)));
    }
}
