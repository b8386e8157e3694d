/*
 * Loads the turtle from the asset bundle and makes it a spawnable indoor enemy. Awake binds the
 * config, loads the bundle named 'turtlebundle' from the DLL's folder, picks a model and the
 * 'hello' and 'boom' clips, and then hands the model to BuildEnemy. BuildEnemy makes the network
 * prefab: a scaled visual, a NavMeshAgent, two audio sources, an eye point, a hitbox, a scan node,
 * an EnemyType and a TurtleAI. The two Harmony patch classes are applied only after the build
 * succeeds. The static Log, TurtleType, HelloClip and BoomClip fields are how other classes reach
 * what was loaded here.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TurtleMod
{
    /// <summary>
    /// Exploding Turtle: loads the turtle model and its sounds from the
    /// asset bundle next to the DLL, builds the indoor enemy from them and
    /// applies the spawn-sync and hit patches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGuid    = "galdetix.ExplodingTurtle";
        public const string PluginName    = "ExplodingTurtle";
        public const string PluginVersion = "0.2.0";

        internal static ManualLogSource Log;
        /// <summary>
        /// Set at the end of the EnemyType setup in BuildEnemy, so it stays null if Awake stops
        /// before the build.
        /// </summary>
        internal static EnemyType TurtleType;
        internal static AudioClip HelloClip;
        internal static AudioClip BoomClip;

        private void Awake()
        {
            // Assigned before any other call, because TurtleConfig, MaterialFixer and GameRefs all
            // log through Plugin.Log.
            Log = Logger;
            // Must run before BuildEnemy, which reads size, speed, yaw, power level and max count
            // from the config entries.
            TurtleConfig.Bind(Config);

            string dir    = Path.GetDirectoryName(Info.Location);
            string bundle = Path.Combine(dir, "turtlebundle");
            AssetBundle ab = AssetBundle.LoadFromFile(bundle);
            // A missing bundle ends Awake here, so no enemy is built and no patches are applied.
            if (ab == null)
            {
                Log.LogError("Could not load asset bundle at: " + bundle +
                             "  (is 'turtlebundle' next to the DLL?)");
                return;
            }

            // Try the known model names first, then any asset with a mesh.
            GameObject model = null;
            // Names are tried in this order and the first one found wins, so 'turtle3' takes
            // precedence over the others.
            foreach (string candidate in new[] { "turtle3", "turtle2", "turtled", "turtle" })
            {
                model = ab.LoadAsset<GameObject>(candidate);
                if (model != null) { break; }
            }
            if (model == null)
            {
                foreach (GameObject go in ab.LoadAllAssets<GameObject>())
                {
                    // The search includes inactive children; the first GameObject with any
                    // MeshFilter is taken as the model.
                    if (go.GetComponentInChildren<MeshFilter>(true) != null)
                    {
                        model = go;
                        break;
                    }
                }
            }

            // Missing clips only produce warnings below, so these fields can be null while the
            // enemy is still built.
            HelloClip = ab.LoadAsset<AudioClip>("hello");
            BoomClip  = ab.LoadAsset<AudioClip>("boom");

            if (model == null)
            {
                Log.LogError("Bundle contains no model (expected 'turtle3').");
                return;
            }
            if (HelloClip == null) Log.LogWarning("Bundle has no clip called 'hello'.");
            if (BoomClip  == null) Log.LogWarning("Bundle has no clip called 'boom'.");

            try
            {
                // A failure anywhere in the build returns before patching, so the patches never
                // run against a half-built enemy.
                BuildEnemy(model);
            }
            catch (Exception e)
            {
                Log.LogError("Failed to build the turtle: " + e);
                return;
            }

            var harmony = new Harmony(PluginGuid);
            try
            {
                harmony.CreateClassProcessor(typeof(TurtleSpawnSync)).Patch();
            }
            catch (Exception e)
            {
                Log.LogError("Spawn-sync patch failed (turtle won't spawn): " + e);
            }

            // Each patch class is applied on its own so one failing
            // doesn't stop the other.
            try
            {
                harmony.CreateClassProcessor(typeof(TurtleHitPatch)).Patch();
            }
            catch (Exception e)
            {
                Log.LogError("Hit patch failed (turtle won't react to being hit): " + e);
            }

            Log.LogInfo("Exploding Turtle loaded.");
        }

        // ---------------------------------------------------------------
        // Build the enemy at mod-load time: one prefab, one EnemyType.
        // ---------------------------------------------------------------
        private void BuildEnemy(GameObject modelAsset)
        {
            // Size is a fraction of the player's own height.
            float height = TurtleConfig.PlayerHeight.Value *
                           TurtleConfig.SizeFraction.Value;

            GameObject turtle = NetworkPrefabs.CreateNetworkPrefab(PluginName);

            // A holder we can resize and offset without disturbing the
            // prefab root's transform.
            Transform visual = new GameObject("Visual").transform;
            visual.SetParent(turtle.transform, false);

            // The third argument keeps the instance at the holder's origin rather than at its own
            // world position.
            GameObject model = UnityEngine.Object.Instantiate(modelAsset, visual, false);
            model.name = "Model";

            // The yaw is applied before Measure runs, so the fitted bounds describe the turtle as
            // it will appear.
            model.transform.localRotation =
                Quaternion.Euler(0f, TurtleConfig.ModelYaw.Value, 0f);

            MaterialFixer.Fix(model);

            // Measure the mesh extents relative to the visual holder,
            // then scale + offset so the (rotated) turtle sits ON the
            // floor at the target height.
            Bounds ext = Measure(visual);
            // With a 2.0 tall mesh and a target height of 0.45 (for example 1.8 × 0.25), scale =
            // 0.225; a zero-height mesh keeps scale 1.
            float scale = ext.size.y > 0.0001f ? (height / ext.size.y) : 1f;
            visual.localScale = Vector3.one * scale;
            // The bounds were measured while the holder's scale was still 1, so each point p ends
            // up at p×scale + offset; with min.y = -0.5 and scale 0.225 this lifts the bottom by
            // 0.1125, which lands it on the root's floor. X and Z are centred the same way.
            visual.localPosition = new Vector3(
                -ext.center.x * scale,
                -ext.min.y    * scale,
                -ext.center.z * scale);

            Vector3 newSize = ext.size * scale;
            Log.LogInfo($"Turtle model fitted: {newSize.x:0.00} x {newSize.y:0.00} x {newSize.z:0.00} (target height {height:0.00})");

            // NameToLayer returns -1 for an unknown layer, in which case the layers are left as
            // they are.
            int enemiesLayer = LayerMask.NameToLayer("Enemies");
            if (enemiesLayer >= 0)
                foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = enemiesLayer;

            var agent = turtle.AddComponent<NavMeshAgent>();
            // Half of the wider footprint, clamped; a footprint of 0.6 by 0.9 gives 0.45, which is
            // clamped down to 0.35.
            agent.radius = Mathf.Clamp(Mathf.Max(newSize.x, newSize.z) * 0.5f, 0.12f, 0.35f);
            agent.height = Mathf.Max(0.3f, height);
            agent.baseOffset = 0f;
            // The same roam speed is written to agentMaxSpeed by reflection further down.
            agent.speed = TurtleConfig.RoamSpeed.Value;
            agent.acceleration = 20f;
            agent.angularSpeed = 360f;
            agent.stoppingDistance = 0f;
            agent.autoBraking = false;

            var voice = AddAudio(turtle, "Voice");
            var sfx   = AddAudio(turtle, "Sfx");

            var eye = new GameObject("Eye").transform;
            eye.SetParent(turtle.transform, false);
            // The eye sits at 80% of the fitted height, measured up from the floor-level root.
            eye.localPosition = new Vector3(0f, height * 0.8f, 0f);

            // Both helpers get the scaled size, so the collider sizes match the visible model.
            AddHitbox(turtle, newSize);
            AddScanNode(turtle, newSize);

            var et = ScriptableObject.CreateInstance<EnemyType>();
            et.name                = "ExplodingTurtleType";
            et.enemyName           = "Turtle";
            et.enemyPrefab         = turtle;
            et.PowerLevel          = TurtleConfig.PowerLevel.Value;
            et.MaxCount            = TurtleConfig.MaxCount.Value;
            // A flat curve at 1 from 0 to 1, so the spawn weight does not change over the time
            // range.
            et.probabilityCurve    = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
            et.isOutsideEnemy      = false;
            et.isDaytimeEnemy      = false;
            et.canDie              = true;
            et.destroyOnDeath      = true;
            et.canBeStunned        = false;
            // HideAndDontSave keeps this runtime-created asset out of saved scenes and from being
            // unloaded with unused assets.
            et.hideFlags           = HideFlags.HideAndDontSave;
            TurtleType = et;

            var ai = turtle.AddComponent<TurtleAI>();
            ai.enemyType    = et;
            ai.agent        = agent;
            ai.eye          = eye;
            ai.creatureVoice = voice;
            ai.creatureSFX   = sfx;
            // One hit point.
            ai.enemyHP      = 1;
            // Three blank behaviour states, leaving the AI three state entries.
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState(),
                new EnemyBehaviourState(),
                new EnemyBehaviourState()
            };

            // Base-class fields are set by reflection and skipped if absent.
            Reflect.TrySet(ai, "AIIntervalTime", 0.2f);
            // Reflect.TrySet skips a field that does not exist or whose value cannot be converted,
            // so none of these lines can throw.
            Reflect.TrySet(ai, "updatePositionThreshold", 0.1f);
            Reflect.TrySet(ai, "agentMaxSpeed", TurtleConfig.RoamSpeed.Value);
            Reflect.TrySet(ai, "agentMaxAcceleration", 20f);
        }

        /// <summary>
        /// Makes a child AudioSource that is fully 3D, does not play on awake, has no Doppler
        /// shift, and fades linearly from 3 to 30 units.
        /// </summary>
        private static AudioSource AddAudio(GameObject root, string childName)
        {
            var g = new GameObject(childName);
            g.transform.SetParent(root.transform, false);
            var src = g.AddComponent<AudioSource>();
            src.playOnAwake   = false;
            src.spatialBlend  = 1f;
            src.dopplerLevel  = 0f;
            src.rolloffMode   = AudioRolloffMode.Linear;
            src.minDistance   = 3f;
            src.maxDistance   = 30f;
            return src;
        }

        /// <summary>
        /// Scan node so the turtle shows up under the scanner.
        /// </summary>
        private static void AddScanNode(GameObject root, Vector3 size)
        {
            var go = new GameObject("ScanNode");
            go.transform.SetParent(root.transform, false);
            // Placed at half the model height so it sits in the middle of the body.
            go.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);

            try
            {
                int layer = LayerMask.NameToLayer("ScanNode");
                if (layer >= 0) go.layer = layer;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not set ScanNode layer: " + e.Message);
            }

            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // Each side is at least 0.4, so a very thin model still gives a usable scan target.
            col.size = new Vector3(Mathf.Max(0.4f, size.x),
                                   Mathf.Max(0.4f, size.y),
                                   Mathf.Max(0.4f, size.z));

            var props = go.AddComponent<ScanNodeProperties>();
            // The values are converted to each field's own type by Reflect, so the int and bool
            // literals fit whatever type the fields have.
            Reflect.TrySet(props, "maxRange", 20);
            Reflect.TrySet(props, "minRange", 1);
            Reflect.TrySet(props, "requiresLineOfSight", true);
            Reflect.TrySet(props, "headerText", "Turtle");
            Reflect.TrySet(props, "subText", "Danger: explodes!");
            Reflect.TrySet(props, "nodeType", 1);
            Reflect.TrySet(props, "creatureScanID", -1);
            Reflect.TrySet(props, "scrapValue", 0);
        }

        /// <summary>
        /// Trigger hitbox on the 'Enemies' layer with the 'Enemy' tag,
        /// carrying the game's enemy collision detector.
        /// </summary>
        private static void AddHitbox(GameObject root, Vector3 size)
        {
            var go = new GameObject("Hitbox");
            go.transform.SetParent(root.transform, false);

            try
            {
                int layer = LayerMask.NameToLayer("Enemies");
                if (layer >= 0) go.layer = layer;
                // Unity throws for an undefined tag, which is why this is inside the try and only
                // logged.
                go.tag = "Enemy";
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not set Enemy tag/layer on hitbox: " + e.Message);
            }

            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(Mathf.Max(0.2f, size.x),
                                   Mathf.Max(0.2f, size.y),
                                   Mathf.Max(0.2f, size.z));
            // Centred at half height because the root sits at floor level after the visual offset.
            col.center = new Vector3(0f, size.y * 0.5f, 0f);

            go.AddComponent<EnemyAICollisionDetect>();
        }

        /// <summary>
        /// Total mesh bounds of the instantiated model in the given
        /// reference frame (we measure relative to the visual holder so
        /// that changing the holder's localScale / localPosition later
        /// doesn't invalidate the measurement).
        /// </summary>
        private static Bounds Measure(Transform reference)
        {
            Matrix4x4 worldToRef = reference.worldToLocalMatrix;
            bool seeded = false;
            Bounds total = new Bounds();
            foreach (var mf in reference.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds local = mf.sharedMesh.bounds;
                // Maps mesh-local space to world space and then into the reference frame, so any
                // parent rotation or scale is included.
                Matrix4x4 toRef = worldToRef * mf.transform.localToWorldMatrix;
                Vector3 c = local.center, ex = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the sign on each axis; for example, i = 5 gives
                    // the corner center + (+ex.x, -ex.y, +ex.z).
                    Vector3 corner = c + Vector3.Scale(ex, new Vector3(
                        (i & 1) == 0 ? -1 : 1,
                        (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toRef.MultiplyPoint3x4(corner);
                    // The first corner seeds the box so the origin is not included by accident;
                    // with no meshes the result is a zero box and BuildEnemy falls back to scale
                    // 1.
                    if (!seeded) { total = new Bounds(p, Vector3.zero); seeded = true; }
                    else total.Encapsulate(p);
                }
            }
            return total;
        }
    }

    internal static class Reflect
    {
        public static void TrySet(object target, string field, object value)
        {
            // AccessTools.Field looks up the field by name on the runtime type, private fields
            // included.
            var f = HarmonyLib.AccessTools.Field(target.GetType(), field);
            if (f == null) return;
            // Convert.ChangeType turns, for example, the int 20 into a float for a float field;
            // any conversion or set failure is ignored.
            try { f.SetValue(target, Convert.ChangeType(value, f.FieldType)); }
            catch (Exception) { }
        }
    }
}
