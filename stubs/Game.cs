// Stand-in for the game's own classes that src/ calls: enemies and their types, players, the round
// (landing on a moon, spawning indoor enemies), landmine explosions and scan nodes. Not the game:
// a plain stand-in written from what src/ calls, doing that work simply. Members marked "host"
// are the game's part for the example and tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public AnimationCurve probabilityCurve;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie = true, destroyOnDeath, canBeStunned;
}

public class EnemyBehaviourState { }

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureVoice, creatureSFX;
    public int enemyHP = 3;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public bool isEnemyDead;
    public bool moveTowardsDestination = true;
    public float AIIntervalTime = 0.2f;
    [NonSerialized] private Vector3 destination;
    [NonSerialized] private float sinceInterval;
    [NonSerialized] private AISearchRoutine currentSearch;

    public virtual void Start() => destination = transform.position;

    /// <summary>On the server: sends the agent on and runs DoAIInterval every AIIntervalTime.</summary>
    public virtual void Update()
    {
        if (isEnemyDead || !IsServer) return;
        if (moveTowardsDestination && agent != null) agent.SetDestination(destination);
        sinceInterval += Time.deltaTime;
        if (sinceInterval < AIIntervalTime) return;
        sinceInterval = 0f;
        DoAIInterval();
    }

    /// <summary>A search in progress goes on to another of the moon's inside nodes once it reaches one.</summary>
    public virtual void DoAIInterval()
    {
        if (currentSearch != null && (transform.position - destination).magnitude < 0.5f) SearchNextNode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public void SetDestinationToPosition(Vector3 position)
    {
        moveTowardsDestination = true;
        destination = position;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch;
        newSearch.inProgress = true;
        SearchNextNode();
    }

    public void StopSearch(AISearchRoutine search)
    {
        if (search == null) return;
        search.inProgress = false;
        if (search == currentSearch) currentSearch = null;
    }

    private void SearchNextNode()
    {
        List<Vector3> nodes = RoundManager.Instance.insideAINodes.Where(n => (n - destination).magnitude > 0.5f).ToList();
        if (nodes.Count > 0) SetDestinationToPosition(nodes[UnityEngine.Random.Range(0, nodes.Count)]);
    }

    /// <summary>Kills the enemy: it stops and stays dead. The server despawns it on its own.</summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        isEnemyDead = true;
        if (agent != null) agent.ResetPath();
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    /// <summary>Host: a player's shovel hits this hitbox.</summary>
    public void Hit(int force, PlayerControllerB playerWhoHit) => mainScript.HitEnemy(force, playerWhoHit, true, -1);
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange, minRange, nodeType, creatureScanID, scrapValue;
    public bool requiresLineOfSight;
    public string headerText, subText;
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool allPlayersDead;
    public GameObject explosionPrefab;
}

public class SelectableLevel
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount = 4;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class RoundManager
{
    public static RoundManager Instance;
    public GameObject mapPropsContainer;
    /// <summary>Host: the moon's inside AI nodes, where searches roam and enemies spawn.</summary>
    public List<Vector3> insideAINodes = new List<Vector3>();
    public SelectableLevel currentLevel;
    public readonly List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    private float currentEnemyPower;
    private System.Random spawnRandom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        currentEnemyPower = 0f;
        spawnRandom = new System.Random(randomSeed);
    }

    /// <summary>
    /// Host: spawns one indoor enemy at an inside node, picked by rarity among the moon's types
    /// that stay within their MaxCount and the moon's power budget; null when none fits.
    /// </summary>
    public EnemyAI SpawnRandomIndoorEnemy()
    {
        List<SpawnableEnemyWithRarity> fit = currentLevel.Enemies.Where(e => e.rarity > 0
            && SpawnedEnemies.Count(a => a.enemyType == e.enemyType) < e.enemyType.MaxCount
            && currentEnemyPower + e.enemyType.PowerLevel <= currentLevel.maxEnemyPowerCount).ToList();
        if (fit.Count == 0) return null;
        int roll = spawnRandom.Next(fit.Sum(e => e.rarity));
        SpawnableEnemyWithRarity pick = fit.First(e => (roll -= e.rarity) < 0);
        Vector3 at = insideAINodes[spawnRandom.Next(insideAINodes.Count)];
        GameObject go = Object.Instantiate(pick.enemyType.enemyPrefab, at, Quaternion.identity, null);
        go.GetComponent<NetworkObject>().Spawn();
        currentEnemyPower += pick.enemyType.PowerLevel;
        EnemyAI enemy = go.GetComponent<EnemyAI>();
        SpawnedEnemies.Add(enemy);
        return enemy;
    }
}

public class Landmine : MonoBehaviour
{
    /// <summary>
    /// Kills the players within killRange and hurts those within damageRange, of this peer's own
    /// players only: each peer's game hurts its local player.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50)
    {
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p.isPlayerDead || p.gameObject.peer != NetworkManager.Singleton) continue;
            float distance = (p.transform.position - explosionPosition).magnitude;
            if (distance < killRange) p.KillPlayer();
            else if (distance < damageRange) p.DamagePlayer(nonLethalDamage);
        }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory;
        public AudioSource currentVoiceChatAudioSource;
        /// <summary>Host: the player's health, 100 when whole.</summary>
        public int health = 100;

        /// <summary>Host: what this player's scanner shows, the live scan nodes of its peer within their range.</summary>
        public ScanNodeProperties[] Scan() => Resources.FindObjectsOfTypeAll<ScanNodeProperties>().Where(n =>
        {
            float d = (n.transform.position - transform.position).magnitude;
            return n.gameObject.live && n.gameObject.peer == gameObject.peer && d >= n.minRange && d <= n.maxRange;
        }).ToArray();

        public void DamagePlayer(int damageNumber)
        {
            health -= damageNumber;
            if (health <= 0) KillPlayer();
        }

        public void KillPlayer()
        {
            health = 0;
            isPlayerDead = true;
            StartOfRound round = StartOfRound.Instance;
            round.allPlayersDead = round.allPlayerScripts.All(p => p.isPlayerDead || !p.isPlayerControlled);
        }
    }
}
