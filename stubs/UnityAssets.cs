// Stand-in for Unity's assets, audio, rendering and navigation: AssetBundle (reading a plain text
// format of this stand-in's own, below), AudioClip, AudioSource (keeping a record of what played),
// Shader, Material, Renderer, meshes, colliders and a NavMeshAgent that walks straight to its
// destination. Nothing is drawn or heard. Not Unity: written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Reads a bundle in this stand-in's text format, one asset or part a line ('#' starts a comment):
    /// <c>clip NAME SECONDS</c>, <c>material NAME [R G B]</c> (with a colour it has a _Color),
    /// <c>model NAME</c>, then that model's parts, <c>part NAME PARENT|- X Y Z W H D MATERIAL</c>:
    /// a box of size W H D at X Y Z inside its parent.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject model = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
                switch (w[0])
                {
                    case "clip":
                        bundle.assets.Add(new AudioClip { name = w[1], length = F(2) });
                        break;
                    case "material":
                        var mat = new Material(new Shader { name = "Standard" }) { name = w[1] };
                        if (w.Length > 4) mat.SetColor("_Color", new Color(F(2), F(3), F(4)));
                        bundle.assets.Add(mat);
                        break;
                    case "model":
                        model = new GameObject(w[1]) { asset = true };
                        bundle.assets.Add(model);
                        break;
                    case "part":
                        var part = new GameObject(w[1]);
                        Transform parent = w[2] == "-" ? model.transform
                            : model.GetComponentsInChildren<Transform>(true).First(t => t.name == w[2]);
                        part.transform.SetParent(parent, false);
                        part.transform.localPosition = new Vector3(F(3), F(4), F(5));
                        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(F(6), F(7), F(8))) };
                        part.AddComponent<Renderer>().sharedMaterials = new[] { bundle.assets.OfType<Material>().First(m => m.name == w[9]) };
                        break;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    /// <summary>One sound that an AudioSource played: the host's record, for the example and tests.</summary>
    public class PlayedSound
    {
        public AudioSource source;
        public string clip;
        public Vector3 position;
        public float time, volume, minDistance, maxDistance;
        public bool stopped;
    }

    public class AudioSource : Behaviour
    {
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

        public bool playOnAwake = true, mute;
        public float spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, volume = 1f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;
        private AnimationCurve customRolloff;

        public void Play() => Record(clip, volume);
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => Record(oneShot, volume * volumeScale);

        public void Stop() => Played.Where(p => p.source == this).ToList().ForEach(p => p.stopped = true);

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => customRolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => customRolloff;

        private void Record(AudioClip c, float v)
        {
            if (c != null && enabled && !mute)
                Played.Add(new PlayedSound { source = this, clip = c.name, position = transform.position, time = Time.time, volume = v, minDistance = minDistance, maxDistance = maxDistance });
        }
    }

    public class Shader : Object
    {
        /// <summary>The shaders the game has; it renders with HDRP. The host may change the set.</summary>
        public static readonly HashSet<string> Available = new HashSet<string> { "HDRP/Lit" };

        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;
    }

    public class Texture : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader) => this.shader = shader;

        public bool HasProperty(string property) => properties.ContainsKey(property);
        public Color GetColor(string property) => properties.TryGetValue(property, out object v) ? (Color)v : default;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class BoxCollider : Component
    {
        public bool isTrigger;
        public Vector3 size = Vector3.one, center;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    /// <summary>Walks its object straight to the destination at its speed, once a frame.</summary>
    public class NavMeshAgent : Behaviour
    {
        public float radius = 0.5f, height = 2f, baseOffset, speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance;
        public bool autoBraking = true;
        public Vector3 velocity;
        [NonSerialized] private Vector3? destination;

        public bool isOnNavMesh => enabled && gameObject.live;

        /// <summary>Called by the game's EnemyAI, not by src/.</summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        public void ResetPath()
        {
            destination = null;
            velocity = Vector3.zero;
        }

        internal void Move(float dt)
        {
            if (destination == null) { velocity = Vector3.zero; return; }
            Vector3 to = destination.Value - transform.position;
            float dist = to.magnitude;
            Vector3 step = dist <= speed * dt ? to : to / dist * speed * dt;
            if (dist <= Math.Max(stoppingDistance, 1e-4f)) step = Vector3.zero;
            transform.position += step;
            velocity = step / dt;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}
