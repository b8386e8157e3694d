using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace TurtleMod
{
    /// <summary>
    /// Values taken from the running game at runtime: the thumper's sound
    /// mixer group, the hydrogere's walking speed and the voice chat's
    /// sound range. Each falls back to a config value when it can't be
    /// found.
    /// </summary>
    internal static class GameRefs
    {
        /// <summary>
        /// These must equal EnemyType.enemyName exactly, since FindEnemyType compares with ==.
        /// </summary>
        public const string ThumperName = "Crawler";
        public const string HydrogereName = "Blob";

        private static AudioMixerGroup sfxGroup;

        /// <summary>Searches every enemy type the game has loaded for the
        /// one with the given internal name.</summary>
        public static EnemyType FindEnemyType(string internalName)
        {
            // FindObjectsOfTypeAll also returns loaded assets that aren't in a scene. It returns
            // null when nothing matches, and the first match when names repeat.
            return Resources.FindObjectsOfTypeAll<EnemyType>()
                            .FirstOrDefault(e => e != null &&
                                                 e.enemyName == internalName);
        }

        public static AudioMixerGroup EnemySfxGroup
        {
            get
            {
                // Only a found group is cached. A null result makes every later read search again.
                if (sfxGroup != null) return sfxGroup;
                try
                {
                    var thumper = FindEnemyType(ThumperName);
                    var ai = thumper != null && thumper.enemyPrefab != null
                                 ? thumper.enemyPrefab.GetComponent<EnemyAI>()
                                 : null;
                    if (ai != null && ai.creatureSFX != null)
                        sfxGroup = ai.creatureSFX.outputAudioMixerGroup;
                }
                catch { }
                return sfxGroup;
            }
        }

        private static float cachedTargetSpeed = -1f;

        /// <summary>
        /// The hydrogere's walking speed, which is how fast the turtle goes
        /// during Target. Read once and remembered. The config override wins
        /// if it's set above zero; the config fallback is used when no
        /// usable speed is found.
        /// </summary>
        public static float TargetSpeed
        {
            get
            {
                // The override is checked on every read and is never cached, so changing it takes
                // effect at once.
                if (TurtleConfig.TargetSpeedOverride.Value > 0f)
                    return TurtleConfig.TargetSpeedOverride.Value;

                if (cachedTargetSpeed > 0f) return cachedTargetSpeed;

                float found = -1f;
                try
                {
                    var hydrogere = FindEnemyType(HydrogereName);
                    var agent = hydrogere != null && hydrogere.enemyPrefab != null
                                    ? hydrogere.enemyPrefab.GetComponentInChildren<NavMeshAgent>(true)
                                    : null;
                    if (agent != null) found = agent.speed;
                }
                catch { }

                // Speeds under 0.5, and the -1 left when no agent was found, both take the config
                // fallback. If that fallback is 0 or less, the cache check above never passes, so
                // the search and the log repeat on every read.
                if (found < 0.5f) found = TurtleConfig.TargetSpeedFallback.Value;
                cachedTargetSpeed = found;
                Plugin.Log.LogInfo($"Hydrogere speed used for the Target phase: {found}");
                return found;
            }
        }

        /// <summary>
        /// Copies the voice chat's range settings onto another source.
        ///
        /// Uses the first player with a voice chat source. If that source's
        /// range is near zero, or none is found, a linear rolloff with the
        /// configured fallback range is used instead. A custom rolloff curve
        /// is copied along with the distances.
        /// </summary>
        public static void CopyVoiceRange(AudioSource dst)
        {
            try
            {
                var players = StartOfRound.Instance.allPlayerScripts;
                AudioSource source = null;
                foreach (var p in players)
                    if (p != null && p.currentVoiceChatAudioSource != null)
                    {
                        source = p.currentVoiceChatAudioSource;
                        break;
                    }

                // A range of 1 or less counts as unusable. A missing StartOfRound instance throws
                // and is caught, which also lands on the fallback below.
                if (source != null && source.maxDistance > 1f)
                {
                    dst.minDistance = source.minDistance;
                    dst.maxDistance = source.maxDistance;
                    dst.rolloffMode = source.rolloffMode;
                    if (source.rolloffMode == AudioRolloffMode.Custom)
                        dst.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                                           source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                    return;
                }
            }
            catch { }

            // This is reached whenever the copy above didn't return.
            dst.minDistance = 3f;
            dst.maxDistance = TurtleConfig.HelloRangeFallback.Value;
            dst.rolloffMode = AudioRolloffMode.Linear;
        }
    }
}
