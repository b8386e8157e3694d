/*
 * Routes every hit on a turtle to its detonation and carries the server's phase changes and
 * detonations to all peers in one Netcode named message.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TurtleMod;

/// <summary>
/// Runs after HitEnemy on every enemy type; the type check limits it to turtles.
/// </summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy))]
internal static class TurtleHitPatch
{
    [HarmonyPostfix]
    private static void Postfix(EnemyAI __instance)
    {
        if (__instance is TurtleAI t) t.OnDamaged();
    }
}

internal static class TurtleNet
{
    private const string MsgName = "ExplodingTurtle.Msg";
    public const byte KindPhase = 0;
    public const byte KindDetonate = 1;

    public static void EnsureRegistered()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgName, Handle);
    }

    public static void SendPhase(ulong netId, byte phase) => Send(KindPhase, netId, phase);
    public static void SendDetonate(ulong netId) => Send(KindDetonate, netId, 0);

    /// <summary>
    /// Layout: kind byte, network id ulong, argument byte, 10 bytes in all, which fits the 16-byte
    /// buffer. Only the server sends.
    /// </summary>
    private static void Send(byte kind, ulong netId, byte arg)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
        using (FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
        {
            w.WriteValueSafe(kind);
            w.WriteValueSafe(netId);
            w.WriteValueSafe(arg);
            nm.CustomMessagingManager.SendNamedMessageToAll(MsgName, w, NetworkDelivery.Reliable);
        }
    }

    /// <summary>
    /// Reads fields in the order Send wrote them. Messages from anyone but the server, unknown ids
    /// and objects without TurtleAI are ignored.
    /// </summary>
    private static void Handle(ulong senderClientId, FastBufferReader reader)
    {
        if (senderClientId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out byte kind);
        reader.ReadValueSafe(out ulong netId);
        reader.ReadValueSafe(out byte arg);
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject no)) return;
        TurtleAI turt = no.GetComponent<TurtleAI>();
        if (turt == null) return;
        if (kind == KindPhase) turt.ApplyPhaseOnClient((TurtleAI.Phase)arg);
        else if (kind == KindDetonate) turt.BeginDetonationLocal();
    }
}
