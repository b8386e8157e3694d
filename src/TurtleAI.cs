/*
 * Runs a small walking enemy that, on the server, cycles through roaming, standing still and
 * chasing a player, and that explodes shortly after a player stands on it or it is hit. The server
 * counts down the phase timer in Update and steers the nav agent in DoAIInterval. Each phase
 * change and each detonation is broadcast through TurtleNet, so clients copy the phase and run the
 * same local fuse. Every peer also plays a periodic hello sound and a procedural walk animation
 * that moves cached children of the Visual object away from their rest pose. Only the server kills
 * and despawns the object after the blast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TurtleMod;

public class TurtleAI : EnemyAI
{
    /// <summary>
    /// Backed by a byte so a phase travels as the single argument byte of a TurtleNet message;
    /// clients cast that byte straight back into this enum.
    /// </summary>
    public enum Phase : byte { Roaming = 0, Still = 1, Targeting = 2 }

    /// <summary>
    /// On the server only EnterPhase changes this; on clients ApplyPhaseOnClient sets it.
    /// TickWalkAnimation reads it on every peer to decide whether the turtle counts as walking.
    /// </summary>
    private Phase phase = Phase.Roaming;
    private float phaseTimer;
    /// <summary>
    /// Set when Targeting ends, so the Still phase that follows leads to Roaming instead of another
    /// Targeting. The full cycle is Roaming, Still, Targeting, Still, Roaming.
    /// </summary>
    private bool cameFromTarget;
    /// <summary>
    /// Nothing ever clears this. Once set, it stops server ticks, AI intervals, hello sounds
    /// and walking.
    /// </summary>
    private bool detonating;
    /// <summary>
    /// Seconds since Start, advanced in Update; TickServer skips the stepped-on check until this
    /// passes one second.
    /// </summary>
    private float spawnClock;

    /// <summary>
    /// If GetField finds no such field this is null, and SetSpeed then sets only agent.speed.
    /// </summary>
    private static readonly FieldInfo AgentMaxSpeedField =
        typeof(EnemyAI).GetField("agentMaxSpeed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Started by DoAIInterval while Roaming whenever it is not in progress, and stopped on
    /// entering Still or Targeting.
    /// </summary>
    private readonly AISearchRoutine roamRoutine = new AISearchRoutine();
    /// <summary>
    /// Player chased during Targeting; cleared on entering Roaming or Still and re-picked whenever
    /// it stops being valid.
    /// </summary>
    private PlayerControllerB turtleTarget;

    private float helloTimer;
    private float nextHello;
    /// <summary>
    /// Seeded from the network id, so every peer builds this generator from the same seed for a
    /// given turtle.
    /// </summary>
    private System.Random helloRng;

    private enum PartKind { Head, HeadAttached, Neck, Shell, ShellAttached, Foot }

    /// <summary>
    /// Rest pose of one animated transform, captured once by CacheParts; every animation frame
    /// writes poses relative to basePos and baseRot.
    /// </summary>
    private class Part
    {
        public Transform t;
        public Vector3 basePos;
        public Quaternion baseRot;
        public PartKind kind;
        /// <summary>
        /// Phase shift of the foot cycle: feet take 0 and PI in turn, so neighbours in name order
        /// step in opposite phase; 0 for every other kind.
        /// </summary>
        public float offset;
    }

    private readonly List<Part> parts = new List<Part>();
    private Part headPart;
    private Part shellPart;
    private Transform visual;
    private Vector3 lastPos;
    /// <summary>
    /// Eased between 0 and 1 at 4 per second and multiplied into every sway amplitude, so motion
    /// fades in and out over a quarter second.
    /// </summary>
    private float walkBlend;
    private float walkClock;

    public override void Start()
    {
        base.Start();
        TurtleNet.EnsureRegistered();
        visual = transform.Find("Visual");
        CacheParts();

        // Points every collision detector under this object, inactive ones included, at this
        // script, so hits on the colliders reach this EnemyAI.
        foreach (EnemyAICollisionDetect cd in GetComponentsInChildren<EnemyAICollisionDetect>(true))
            cd.mainScript = this;

        lastPos = transform.position;

        // Example: id 123456 gives 123456 % 100000 = 23456, plus 17, so the seed is 23473.
        helloRng = new System.Random((int)(NetworkObjectId % 100000) + 17);
        nextHello = NextHelloDelay();
        if (creatureVoice != null) creatureVoice.outputAudioMixerGroup = GameRefs.EnemySfxGroup;
        if (creatureSFX != null) creatureSFX.outputAudioMixerGroup = GameRefs.EnemySfxGroup;

        // Only the server starts the cycle; clients receive each phase from the server's messages.
        if (IsServer) EnterPhase(Phase.Roaming);
    }

    public override void Update()
    {
        base.Update();
        // After death nothing below runs, so animation, hello sounds and server ticks all stop.
        if (isEnemyDead) return;
        float dt = Time.deltaTime;
        spawnClock += dt;
        TickHello(dt);
        TickWalkAnimation(dt);
        // Once detonating is set the server stops phase changes and stepped-on checks, so a second
        // detonation is never triggered from here.
        if (IsServer && !detonating) TickServer(dt);
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (!IsServer || isEnemyDead || detonating) return;
        if (StartOfRound.Instance.allPlayersDead) return;

        switch (phase)
        {
            case Phase.Roaming:
                // Starts a new search from the current spot each time the previous one finishes,
                // so roaming keeps going for the whole phase.
                if (!roamRoutine.inProgress)
                    StartSearch(transform.position, roamRoutine);
                break;

            case Phase.Still:
                // Nothing to do here, because EnterPhase already cleared the path and zeroed the
                // velocity.
                break;

            case Phase.Targeting:
                // Re-picks when the target died or left control; PickTarget may return null when
                // no valid player exists, and then no destination is set this interval.
                if (!IsValidTarget(turtleTarget))
                    turtleTarget = PickTarget();
                if (turtleTarget != null)
                    SetDestinationToPosition(turtleTarget.transform.position);
                break;
        }
    }

    /// <summary>
    /// Runs every frame on the server while not detonating; the phase changes as soon as the timer
    /// reaches zero or below.
    /// </summary>
    private void TickServer(float dt)
    {
        phaseTimer -= dt;
        if (phaseTimer <= 0f) AdvancePhase();
        if (spawnClock > 1.0f && !StartOfRound.Instance.allPlayersDead) CheckForSteppedOn();
    }

    private void AdvancePhase()
    {
        switch (phase)
        {
            case Phase.Roaming:
                EnterPhase(Phase.Still);
                break;
            case Phase.Still:
                if (cameFromTarget) { cameFromTarget = false; EnterPhase(Phase.Roaming); }
                else EnterPhase(Phase.Targeting);
                break;
            case Phase.Targeting:
                cameFromTarget = true;
                EnterPhase(Phase.Still);
                break;
        }
    }

    /// <summary>
    /// Sets the phase's duration, speed, search and target state, then broadcasts the new phase.
    /// Roaming and Still durations are jittered and the Targeting duration is not.
    /// </summary>
    private void EnterPhase(Phase next)
    {
        phase = next;
        switch (next)
        {
            case Phase.Roaming:
                // Example: RoamSeconds 25 gives a duration between 22.5 and 27.5 seconds.
                phaseTimer = Jitter(TurtleConfig.RoamSeconds.Value);
                SetSpeed(TurtleConfig.RoamSpeed.Value);
                turtleTarget = null;
                break;

            case Phase.Still:
                phaseTimer = Jitter(TurtleConfig.StillSeconds.Value);
                StopSearch(roamRoutine);
                moveTowardsDestination = false;
                turtleTarget = null;
                // ResetPath and velocity are touched only when the agent is enabled and on a
                // NavMesh.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }
                break;

            case Phase.Targeting:
                phaseTimer = TurtleConfig.TargetSeconds.Value;
                StopSearch(roamRoutine);
                SetSpeed(GameRefs.TargetSpeed);
                turtleTarget = PickTarget();
                break;
        }
        // Send returns without sending unless this peer is the server.
        TurtleNet.SendPhase(NetworkObjectId, (byte)next);
    }

    public void ApplyPhaseOnClient(Phase p)
    {
        // The server keeps its own phase, so an echo of its own broadcast cannot overwrite it.
        if (!IsServer) phase = p;
    }

    private static float Jitter(float seconds) => seconds * UnityEngine.Random.Range(0.9f, 1.1f);

    /// <summary>
    /// Writes the same speed into the NavMeshAgent and into the base class field found by
    /// reflection.
    /// </summary>
    private void SetSpeed(float speed)
    {
        if (agent != null) agent.speed = speed;
        if (AgentMaxSpeedField != null) AgentMaxSpeedField.SetValue(this, speed);
    }

    private static bool IsValidTarget(PlayerControllerB p) =>
        p != null && p.isPlayerControlled && !p.isPlayerDead;

    /// <summary>
    /// Prefers players inside the factory. Example: three valid players with one inside always
    /// gives that one; with none inside it picks among all three. Range's int max is exclusive, so
    /// every index is reachable.
    /// </summary>
    private PlayerControllerB PickTarget()
    {
        List<PlayerControllerB> all = StartOfRound.Instance.allPlayerScripts.Where(IsValidTarget).ToList();
        if (all.Count == 0) return null;
        List<PlayerControllerB> indoors = all.Where(p => p.isInsideFactory).ToList();
        List<PlayerControllerB> pool = indoors.Count > 0 ? indoors : all;
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// A player counts as standing on the turtle when inside a vertical cylinder around its origin.
    /// Example: radius 0.55 gives rSq 0.3025; feet 0.4 away and 0.3 above trigger, while feet 1.0
    /// above with StepHeight 0.7 do not.
    /// </summary>
    private void CheckForSteppedOn()
    {
        Vector3 pos = transform.position;
        float r = TurtleConfig.StepRadius.Value;
        float rSq = r * r;
        float h = TurtleConfig.StepHeight.Value;

        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!IsValidTarget(p)) continue;
            Vector3 d = p.transform.position - pos;
            float heightAbove = d.y;
            d.y = 0;
            if (d.sqrMagnitude > rSq) continue;
            // The lower bound of -0.6 still accepts feet slightly below the turtle's origin.
            if (heightAbove > -0.6f && heightAbove < h)
            {
                ServerBeginDetonation();
                break;
            }
        }
    }

    /// <summary>
    /// Tells clients first, then starts the local fuse and schedules the server-side kill. If the
    /// message also arrives here, the detonating check in BeginDetonationLocal makes it a no-op.
    /// </summary>
    private void ServerBeginDetonation()
    {
        if (detonating) return;
        TurtleNet.SendDetonate(NetworkObjectId);
        BeginDetonationLocal();
        StartCoroutine(ServerCleanup());
    }

    /// <summary>
    /// Called on the server and on each client from TurtleNet, so every peer runs its own fuse;
    /// calls after the first do nothing.
    /// </summary>
    public void BeginDetonationLocal()
    {
        if (detonating) return;
        detonating = true;
        StartCoroutine(ExplodeAfterFuse());
    }

    private IEnumerator ExplodeAfterFuse()
    {
        yield return new WaitForSeconds(TurtleConfig.ExplosionDelay.Value);
        Explode();
    }

    /// <summary>
    /// Runs on every peer when the fuse ends. It hides the model, plays the custom boom, shows the
    /// effect and calls Landmine.SpawnExplosion half a unit above the turtle's origin.
    /// </summary>
    private void Explode()
    {
        Vector3 pos = transform.position + Vector3.up * 0.5f;
        if (visual != null) visual.gameObject.SetActive(false);
        PlayBoom(pos);
        SpawnExplosionVisual(pos);
        Landmine.SpawnExplosion(
            pos, false, TurtleConfig.KillRange.Value, TurtleConfig.DamageRange.Value, TurtleConfig.ExplosionDamage.Value);
    }

    /// <summary>
    /// Copies the shared explosion prefab and silences and disables every AudioSource in it, so
    /// only PlayBoom's clip is heard. The copy goes under mapPropsContainer when that exists, else
    /// the scene root, and is destroyed after 10 seconds.
    /// </summary>
    private static void SpawnExplosionVisual(Vector3 pos)
    {
        GameObject prefab = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
        if (prefab == null) return;
        Transform parent = (RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null)
            ? RoundManager.Instance.mapPropsContainer.transform : null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(-90f, 0f, 0f), parent);
        go.SetActive(true);
        foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
        {
            a.playOnAwake = false;
            a.Stop();
            a.mute = true;
            a.volume = 0f;
            a.enabled = false;
        }
        UnityEngine.Object.Destroy(go, 10f);
    }

    /// <summary>
    /// One-shot 3D source with linear rolloff: full volume within 10 units, fading to silence at
    /// BoomMaxDistance. The object is destroyed half a second after the clip ends.
    /// </summary>
    private static void PlayBoom(Vector3 pos)
    {
        AudioClip clip = Plugin.BoomClip;
        if (clip == null) return;
        GameObject go = new GameObject("TurtleBoomSfx");
        go.transform.position = pos;
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        src.dopplerLevel = 0f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 10f;
        src.maxDistance = TurtleConfig.BoomMaxDistance.Value;
        src.volume = TurtleConfig.BoomVolume.Value;
        src.outputAudioMixerGroup = GameRefs.EnemySfxGroup;
        src.Play();
        UnityEngine.Object.Destroy(go, clip.length + 0.5f);
    }

    private IEnumerator ServerCleanup()
    {
        // Waits 0.6 seconds longer than the fuse so Explode has already run before the kill. The
        // check on this catches a Unity object that was destroyed meanwhile.
        yield return new WaitForSeconds(TurtleConfig.ExplosionDelay.Value + 0.6f);
        if (this == null) yield break;
        KillEnemyOnOwnerClient(overrideDestroy: true);
        yield return new WaitForSeconds(1.0f);
        // The despawn runs a second after the kill, and only if the object is still spawned.
        if (this != null && IsServer && NetworkObject != null && NetworkObject.IsSpawned)
            NetworkObject.Despawn(true);
    }

    /// <summary>
    /// Example: min 15 and max 20 with NextDouble 0.5 give 17.5 seconds. Min is raised to at least
    /// 1 and max to at least min, so a max below min gives a fixed gap.
    /// </summary>
    private float NextHelloDelay()
    {
        float min = Mathf.Max(1f, TurtleConfig.HelloIntervalMin.Value);
        float max = Mathf.Max(min, TurtleConfig.HelloIntervalMax.Value);
        return min + (float)helloRng.NextDouble() * (max - min);
    }

    /// <summary>
    /// Accumulates frame time and plays the clip once the random gap has passed, then draws a new
    /// gap; it stops for good once detonating.
    /// </summary>
    private void TickHello(float dt)
    {
        if (detonating || creatureVoice == null || Plugin.HelloClip == null) return;
        helloTimer += dt;
        if (helloTimer < nextHello) return;
        helloTimer = 0f;
        nextHello = NextHelloDelay();
        GameRefs.CopyVoiceRange(creatureVoice);
        creatureVoice.PlayOneShot(Plugin.HelloClip, TurtleConfig.HelloVolume.Value);
    }

    /// <summary>
    /// Classifies every transform under Visual by substrings of its lowercased name, taking the
    /// first match in the order of the checks, so a name with both "head" and "eye" becomes Head.
    /// Sorting by name makes the foot alternation the same on every run.
    /// </summary>
    private void CacheParts()
    {
        parts.Clear();
        headPart = null;
        shellPart = null;
        if (visual == null) return;

        int n = 0;
        foreach (Transform t in visual.GetComponentsInChildren<Transform>(true).OrderBy(x => x.name))
        {
            string lower = t.name.ToLowerInvariant();
            PartKind? k = null;

            if (lower.Contains("head")) k = PartKind.Head;
            else if (lower.Contains("eye") || lower.Contains("mouth")) k = PartKind.HeadAttached;
            else if (lower.Contains("neck")) k = PartKind.Neck;
            else if (lower.Contains("shell")) k = PartKind.Shell;
            else if (lower.Contains("button")) k = PartKind.ShellAttached;
            else if (lower.Contains("feet") || lower.Contains("foot") || lower.Contains("leg")) k = PartKind.Foot;

            if (k == null) continue;

            Part p = new Part { t = t, basePos = t.localPosition, baseRot = t.localRotation, kind = k.Value,
                                offset = k.Value == PartKind.Foot ? (n++ % 2) * Mathf.PI : 0f };
            parts.Add(p);
            // With several matches, the first in name order becomes the head or shell pivot.
            if (k.Value == PartKind.Head && headPart == null) headPart = p;
            if (k.Value == PartKind.Shell && shellPart == null) shellPart = p;
        }

        // Eyes and mouths parented to the head already inherit its transform, so they are dropped
        // here; otherwise they would get the head sway a second time.
        if (headPart != null)
            parts.RemoveAll(p => p.kind == PartKind.HeadAttached && p.t.IsChildOf(headPart.t));
    }

    /// <summary>
    /// Reached from the HitEnemy postfix on whichever peer runs the hit; only the server acts on
    /// it.
    /// </summary>
    public void OnDamaged()
    {
        if (IsServer && !isEnemyDead && !detonating) ServerBeginDetonation();
    }

    /// <summary>
    /// Estimates speed from this frame's displacement. Example: 0.02 units in 0.016 s is 1.25 per
    /// second, above the 0.15 threshold. When fully idle, each frame writes the rest pose back.
    /// </summary>
    private void TickWalkAnimation(float dt)
    {
        if (parts.Count == 0 || dt <= 0f) return;

        Vector3 now = transform.position;
        float spd = (now - lastPos).magnitude / dt;
        lastPos = now;

        bool walking = (phase == Phase.Targeting || phase == Phase.Roaming) && spd > 0.15f && !detonating;
        walkBlend = Mathf.MoveTowards(walkBlend, walking ? 1f : 0f, dt * 4f);

        if (walkBlend <= 0.001f && !walking)
        {
            foreach (Part p in parts) { p.t.localPosition = p.basePos; p.t.localRotation = p.baseRot; }
            return;
        }

        walkClock += dt * TurtleConfig.WalkCycleSpeed.Value;
        float head = TurtleConfig.HeadSwayDegrees.Value * walkBlend;
        float shell = TurtleConfig.ShellRockDegrees.Value * walkBlend;
        float stride = TurtleConfig.FootSwayFraction.Value * walkBlend;

        // Head yaw around up, plus a roll at 40 percent strength that runs a quarter cycle ahead.
        Quaternion headRot = Quaternion.AngleAxis(Mathf.Sin(walkClock) * head, Vector3.up)
                           * Quaternion.AngleAxis(Mathf.Sin(walkClock + Mathf.PI * 0.5f) * head * 0.4f, Vector3.forward);
        // Shell roll, plus a pitch at twice the frequency and 40 percent strength.
        Quaternion shellRot = Quaternion.AngleAxis(Mathf.Sin(walkClock) * shell, Vector3.forward)
                            * Quaternion.AngleAxis(Mathf.Sin(walkClock * 2f) * shell * 0.4f, Vector3.right);

        Vector3 shellOrigin = shellPart != null ? shellPart.basePos : Vector3.zero;
        bool haveShell = shellPart != null;

        foreach (Part p in parts)
        {
            switch (p.kind)
            {
                case PartKind.Shell:
                    p.t.localRotation = shellRot * p.baseRot;
                    break;

                case PartKind.ShellAttached:
                    // Rotates about the shell's rest position, so attached parts stay on the
                    // rocking shell.
                    p.t.localPosition = shellOrigin + shellRot * (p.basePos - shellOrigin);
                    p.t.localRotation = shellRot * p.baseRot;
                    break;

                case PartKind.Head:
                    Vector3 hbase = haveShell ? (shellOrigin + shellRot * (p.basePos - shellOrigin)) : p.basePos;
                    p.t.localPosition = hbase;
                    p.t.localRotation = shellRot * headRot * p.baseRot;
                    break;

                case PartKind.HeadAttached:
                    Vector3 headOrigin = headPart != null ? headPart.basePos : p.basePos;
                    // Swings about the head's rest position, then rides the shell rock, matching
                    // the Head case's position chain.
                    Vector3 attachedPos = headOrigin + headRot * (p.basePos - headOrigin);
                    if (haveShell) attachedPos = shellOrigin + shellRot * (attachedPos - shellOrigin);
                    p.t.localPosition = attachedPos;
                    p.t.localRotation = shellRot * headRot * p.baseRot;
                    break;

                case PartKind.Neck:
                    Quaternion neckRot = Quaternion.AngleAxis(Mathf.Sin(walkClock) * head * 0.5f, Vector3.up);
                    p.t.localPosition = haveShell ? (shellOrigin + shellRot * (p.basePos - shellOrigin)) : p.basePos;
                    p.t.localRotation = shellRot * neckRot * p.baseRot;
                    break;

                case PartKind.Foot:
                    // Dividing by the parent's world Y scale turns world-unit distances into local
                    // ones; the clamp avoids dividing by zero. Example: height 2 times fraction
                    // 0.2 gives 0.4, stride 0.18 gives 0.072 units, and a parent scale of 0.5
                    // makes that 0.144 local.
                    float prScale = Mathf.Max(0.0001f, p.t.parent != null ? p.t.parent.lossyScale.y : 1f);
                    float turtleH = TurtleConfig.PlayerHeight.Value * TurtleConfig.SizeFraction.Value;
                    float fwd = Mathf.Sin(walkClock + p.offset) * stride * turtleH / prScale;
                    // Lift is only applied during the positive half of the cosine, so each foot
                    // stays at rest height for half of its cycle.
                    float lift = Mathf.Max(0f, Mathf.Cos(walkClock + p.offset))
                               * TurtleConfig.FootLiftFraction.Value * turtleH * walkBlend / prScale;
                    p.t.localPosition = p.basePos + Vector3.forward * fwd + Vector3.up * lift;
                    break;
            }
        }
    }
}
