// The start: loads the plug-in as BepInEx does, lands on a moon, spawns indoor enemies until a
// turtle is out, runs the round in simulated frames and prints what the players would notice.
// Alice then walks onto the turtle, or, given the argument `hit`, hits it with her shovel.
using System;
using System.Linq;
using TurtleMod;
using Unity.Netcode;
using UnityEngine;

// Without the `hit` argument, Alice walks onto the turtle in the final step instead of hitting it.
bool hit = args.Contains("hit");
var w = new World();
w.LoadPlugin();
w.Land();
Console.WriteLine($"{w.Moon.PlanetName}, indoor enemies and their rarity:");
foreach (SpawnableEnemyWithRarity e in w.Moon.Enemies) Console.WriteLine($"  {e.enemyType.enemyName,-8} {e.rarity}");
TurtleAI turtle = w.SpawnUntilTurtle();
Console.WriteLine("Spawned: " + string.Join(", ", RoundManager.Instance.SpawnedEnemies.Select(e => e.enemyType.enemyName)));
// Exit code 1 means SpawnUntilTurtle returned no turtle; the spawn list above has already been
// printed, so it shows what came out instead.
if (turtle == null) return 1;

// The scan happens 5 m from the turtle along z. Afterwards Alice is moved away, so scanning does
// not affect the round that follows.
w.Alice.transform.position = turtle.transform.position + new Vector3(0, 0, 5);
foreach (ScanNodeProperties node in w.Alice.Scan())
    Console.WriteLine($"Alice's scanner, 5 m away: \"{node.headerText}\" / \"{node.subText}\"");

Console.WriteLine("\nAlice joins Bob and Dana at the far end of the facility; the round runs.");
w.Alice.transform.position = new Vector3(-2, 0, 350);
// The copy is the client peer's object for the same network object. Its front-left foot's resting
// local position is recorded, so a later offset larger than 1e-4 reads as the client animating a
// walk.
TurtleAI copy = w.OnClient<TurtleAI>(turtle);
Transform foot = copy.transform.Find("Visual").Find("Model").Find("FootFL");
Vector3 footRest = foot.localPosition;
TurtleAI.Phase? phase = null;
int changes = 0, heard = 0, clientHellos = 0;
float reportAt = -1f, lastHello = 0f;
// The loop stops after six phase changes, once the last pending report has printed. It also stops
// as soon as the host's turtle is destroyed (a destroyed object compares equal to null), or after
// 900 s of game time.
while ((changes < 6 || reportAt > 0) && turtle != null && Time.time < 900f)
{
    Frame.Step(World.FrameStep);
    if (World.PhaseOf(turtle) != phase)
    {
        phase = World.PhaseOf(turtle);
        changes++;
        // Each phase change schedules a report 1 s later, so speed and the client's state are
        // sampled after the change has had time to take effect and reach the client.
        reportAt = Time.time + 1f;
    }
    if (reportAt > 0 && Time.time >= reportAt)
    {
        reportAt = -1f;
        float nearest = StartOfRound.Instance.allPlayerScripts.Where(p => p.isInsideFactory)
            .Min(p => (p.transform.position - turtle.transform.position).magnitude);
        bool walking = (foot.localPosition - footRest).magnitude > 1e-4f;
        Console.WriteLine($"{Time.time,6:0.0} s  {phase,-9} at {turtle.transform.position}, {turtle.agent.velocity.magnitude:0.00} m/s, "
            + $"nearest player {nearest:0.0} m | client: {World.PhaseOf(copy)}, {(walking ? "walking" : "at rest")}, "
            + $"{(copy.transform.position - turtle.transform.position).magnitude:0.00} m from the host's");
    }
    // Skipping the first `heard` entries prints only the sounds played since the previous frame;
    // `heard` is then advanced to the full count.
    foreach (PlayedSound s in AudioSource.Played.Skip(heard).Where(s => s.clip == "hello"))
    {
        // Hellos played by the client's copy are counted but not printed, so each hello is listed
        // once, from the host.
        if (s.source.gameObject.peer == w.Client) { clientHellos++; continue; }
        // While lastHello is still 0, the gap printed is the time since the round began, labelled
        // as since the turtle came out.
        Console.WriteLine($"{s.time,6:0.0} s  hello, {s.time - lastHello:0.0} s after {(lastHello > 0 ? "the last" : "it came out")}, heard {s.minDistance:0}-{s.maxDistance:0} m at volume {s.volume:0.0}");
        lastHello = s.time;
    }
    heard = AudioSource.Played.Count;
}
Console.WriteLine($"The client's copy said hello {clientHellos} times on its own peer.");

Vector3 at = turtle.transform.position;
// The players are placed around the turtle's position as it was when the loop ended; Alice's
// approach below also aims at this fixed point.
w.Bob.transform.position = at + new Vector3(5.85f, 0, 0);
w.Dana.transform.position = at + new Vector3(0, 0, -3);
ulong id = turtle.NetworkObjectId;
if (hit)
{
    Console.WriteLine("\nAlice, 1 m away, hits the turtle with her shovel. Bob stands 5.85 m away, Dana (client) 3 m, Carl outside.");
    w.Alice.transform.position = at + new Vector3(1, 0, 0);
    World.Hit(turtle, w.Alice);
}
else
{
    Console.WriteLine("\nAlice walks onto the turtle. Bob stands 5.85 m away, Dana (client) 3 m, Carl outside.");
    w.Alice.transform.position = at + new Vector3(3, 0, 0);
}
// In the walk case, Alice closes her 3 m at 1.5 m/s, which takes the whole 2 s loop, and she stops
// once within 0.05 m.
for (float t = 0; t < 2f; t += World.FrameStep)
{
    Vector3 toTurtle = at - w.Alice.transform.position;
    if (!hit && toTurtle.magnitude > 0.05f) w.Alice.transform.position += toTurtle.normalized * 1.5f * World.FrameStep;
    Frame.Step(World.FrameStep);
}
string PeerName(GameObject g) => g.peer == w.Client ? "client" : "host";
// `heard` was last set inside the loop, so every boom since then is listed, including those on the
// client's peer.
foreach (PlayedSound s in AudioSource.Played.Skip(heard).Where(s => s.clip == "boom"))
    Console.WriteLine($"{PeerName(s.source.gameObject)}: boom at {s.position}, volume {s.volume:0.0}, heard to {s.maxDistance:0} m");
// Each explosion clone is listed with the peer that created it, and the check passes only if every
// AudioSource under it, inactive ones included, is both muted and disabled.
foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "Explosion(Clone)"))
    Console.WriteLine($"{PeerName(g)}: explosion shown at {g.transform.position}, its sounds silenced: "
        + g.GetComponentsInChildren<AudioSource>(true).All(a => a.mute && !a.enabled));
// Ten more seconds allow the delayed destroys to run before the final tally.
World.Run(10f);
foreach (var p in StartOfRound.Instance.allPlayerScripts)
    Console.WriteLine($"{PeerName(p.gameObject)}: {p.name} {(p.isPlayerDead ? "dead" : "alive")}, health {p.health}");
// Gone means both that the reference compares equal to null (destroyed) and that the peer's spawn
// manager no longer holds the id.
Console.WriteLine($"Turtle gone: host {turtle == null && !w.Host.SpawnManager.SpawnedObjects.ContainsKey(id)}, "
    + $"client {copy == null && !w.Client.SpawnManager.SpawnedObjects.ContainsKey(id)}; "
    + $"explosions left: {Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "Explosion(Clone)")}");
return 0;
