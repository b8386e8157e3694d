// The loader's and the game's part, and no more: a host with one client, a moon whose indoor
// list holds a Thumper and a Hydrogere, four players, the plug-in added as BepInEx adds it, the
// landing and the indoor spawns. The example and the tests both start from here.
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using LethalLib.Modules;
using TurtleMod;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public sealed class World
{
    public const float FrameStep = 0.02f;
    public const float HydrogereSpeed = 3.8f;

    public readonly NetworkManager Host, Client;
    public readonly SelectableLevel Moon = new SelectableLevel { PlanetName = "Practice Moon", maxEnemyPowerCount = 20 };
    public readonly AudioMixerGroup ThumperSfx = new AudioMixerGroup { name = "EnemySFX" };
    public readonly EnemyType Thumper, Hydrogere;
    /// <summary>Alice, Bob and Carl play on the host, Dana on the client; Carl is outside.</summary>
    public readonly PlayerControllerB Alice, Bob, Carl, Dana;

    public World()
    {
        Frame.Reset();
        AudioSource.Played.Clear();
        Host = NetworkManager.StartHost();
        Client = Host.ConnectClient();

        Thumper = AddEnemy("Crawler", 30, 3f);
        var sfx = new GameObject("SFX").AddComponent<AudioSource>();
        sfx.transform.SetParent(Thumper.enemyPrefab.transform, false);
        sfx.outputAudioMixerGroup = ThumperSfx;
        Thumper.enemyPrefab.GetComponent<EnemyAI>().creatureSFX = sfx;
        Hydrogere = AddEnemy("Blob", 25, 2f);
        var agent = Hydrogere.enemyPrefab.AddComponent<NavMeshAgent>();
        agent.speed = HydrogereSpeed;
        Hydrogere.enemyPrefab.GetComponent<EnemyAI>().agent = agent;

        var explosion = new GameObject("Explosion");
        explosion.AddComponent<AudioSource>().clip = new AudioClip { name = "blast" };
        explosion.SetActive(false);
        StartOfRound.Instance = new StartOfRound { explosionPrefab = explosion };
        RoundManager.Instance = new RoundManager { mapPropsContainer = new GameObject("Props") };
        for (int x = -12; x <= 12; x += 6)
            for (int z = -12; z <= 12; z += 6)
                RoundManager.Instance.insideAINodes.Add(new Vector3(x, 0, z));

        Alice = AddPlayer("Alice", Host, new Vector3(0, 0, 8), true);
        Bob = AddPlayer("Bob", Host, new Vector3(4, 0, 352), true);
        Carl = AddPlayer("Carl", Host, new Vector3(0, 0, -400), false);
        Dana = AddPlayer("Dana", Client, new Vector3(-4, 0, 351), true);
        var voice = Alice.gameObject.AddComponent<AudioSource>();
        voice.minDistance = 2f;
        voice.maxDistance = 45f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        Alice.currentVoiceChatAudioSource = voice;
    }

    private EnemyType AddEnemy(string name, int rarity, float power)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = name;
        type.PowerLevel = power;
        type.MaxCount = 2;
        type.enemyPrefab = NetworkPrefabs.CreateNetworkPrefab(name);
        type.enemyPrefab.AddComponent<EnemyAI>().enemyType = type;
        Moon.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type, rarity = rarity });
        return type;
    }

    private PlayerControllerB AddPlayer(string name, NetworkManager peer, Vector3 at, bool inside)
    {
        PlayerControllerB player = null;
        peer.Run(() => player = new GameObject(name).AddComponent<PlayerControllerB>());
        player.transform.position = at;
        player.isInsideFactory = inside;
        StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(player).ToArray();
        return player;
    }

    /// <summary>The loader's part: the plug-in component on the loader's object runs its Awake.</summary>
    public void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public void Land(int seed = 7) => RoundManager.Instance.LoadNewLevel(seed, Moon);

    /// <summary>Spawns indoor enemies by rarity until a turtle is out; null if the budget runs out first.</summary>
    public TurtleAI SpawnUntilTurtle()
    {
        for (EnemyAI e = RoundManager.Instance.SpawnRandomIndoorEnemy(); e != null; e = RoundManager.Instance.SpawnRandomIndoorEnemy())
            if (e is TurtleAI t) return t;
        return null;
    }

    /// <summary>A player's shovel hits the turtle's hitbox.</summary>
    public static void Hit(TurtleAI turtle, PlayerControllerB player) =>
        turtle.gameObject.GetComponentInChildren<EnemyAICollisionDetect>(true).Hit(1, player);

    /// <summary>The client's copy of a host object, by its network id.</summary>
    public T OnClient<T>(Component hostObject) where T : Component =>
        Client.SpawnManager.SpawnedObjects.TryGetValue(hostObject.GetComponent<NetworkObject>().NetworkObjectId, out NetworkObject copy)
            ? copy.GetComponent<T>() : null;

    public static void Run(float seconds, Func<bool> until = null)
    {
        for (float t = 0; t < seconds && !(until?.Invoke() ?? false); t += FrameStep) Frame.Step(FrameStep);
    }

    public static TurtleAI.Phase PhaseOf(TurtleAI turtle) =>
        (TurtleAI.Phase)typeof(TurtleAI).GetField("phase", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(turtle);
}
