// Stand-in for the Unity engine's core: objects and components, the transform hierarchy,
// Instantiate/Destroy, the registry behind Resources, and the frame loop (Awake, Start, Update,
// coroutines, agents, delayed destroys). Not Unity: written from what src/ calls, so the plug-in
// runs outside the game. Frame.Step is the host's part: one call is one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        private string objectName = "";
        public HideFlags hideFlags;

        public Object() => Frame.objects.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>As in Unity, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) || ReferenceEquals(b, null) ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = Clone(original);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            Frame.Awaken(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = Clone(original);
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Frame.Awaken(copy);
            return copy;
        }

        /// <summary>
        /// Copies the hierarchy, then each component's serialized fields (public ones of scripts,
        /// all of the engine's own), pointing references inside the hierarchy at the copy's objects.
        /// </summary>
        private static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Key is Component))
                for (Type t = pair.Key.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Unity also copies private script fields marked [SerializeField]; here a
                        // script's non-public fields are never copied.
                        if (f.IsNotSerialized || f.IsInitOnly || !(f.IsPublic || t.Assembly == typeof(Object).Assembly)) continue;
                        object v = f.GetValue(pair.Key);
                        if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                        f.SetValue(pair.Value, v);
                    }
            var net = copy.GetComponent<NetworkObject>();
            if (net != null) net.prefab = original.GetComponent<NetworkObject>().prefab ?? original;
            return copy;
        }

        private static GameObject CloneTree(GameObject o, Dictionary<Object, Object> map)
        {
            var g = new GameObject(o.name) { layer = o.layer, activeSelf = o.activeSelf, tagName = o.tagName };
            map[o] = g;
            map[o.transform] = g.transform;
            foreach (Component c in o.components.Where(c => !(c is Transform)))
                map[c] = g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in o.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            // Unity delays a plain Destroy until after the current frame's updates; here the
            // object is destroyed at once and compares equal to null immediately.
            if (t > 0f) Frame.pendingDestroys.Add((obj, Time.time + t));
            else Frame.DestroyNow(obj);
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Only these three tags exist in this stub, so assigning any other tag, even a Unity
        /// built-in one such as MainCamera, throws.
        /// </summary>
        internal static readonly HashSet<string> Tags = new HashSet<string> { "Untagged", "Player", "Enemy" };

        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        /// <summary>A prefab or a loaded asset: outside the live scene until instantiated.</summary>
        [NonSerialized] internal bool asset;
        [NonSerialized] internal bool activeSelf = true;
        /// <summary>Host: the network peer whose code created this object (null before any starts).</summary>
        public NetworkManager peer { get; } = NetworkManager.Singleton;
        internal string tagName = "Untagged";
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public string tag
        {
            get => tagName;
            set => tagName = Tags.Contains(value) ? value : throw new UnityException("Tag: " + value + " is not defined.");
        }

        internal bool live => !destroyed && !transform.root.gameObject.asset;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Frame.Awaken(this);
        }

        internal Component Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = (T)Attach(new T());
            Frame.Awaken(this);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeSelf) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        internal bool runs => !destroyed && enabled && owner.live && owner.activeInHierarchy;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float wakeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        /// <summary>Runs the routine to its next yield; a WaitForSeconds sets when it wakes.</summary>
        internal void Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) coroutines.Remove(c);
            else c.wakeAt = Time.time + (c.routine.Current is WaitForSeconds w ? w.seconds : 1e-6f);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentT;
        internal Transform root => parentT == null ? this : parentT.root;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        private Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 localToWorldMatrix => parentT == null ? LocalMatrix : parentT.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 inv = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return parentT == null ? inv : inv * parentT.worldToLocalMatrix;
            }
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        /// <summary>
        /// Unity's Find also accepts slash-separated paths; this one matches only a direct child's
        /// exact name.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x.parentT) if (x == t) return true;
            return false;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Frame.objects.OfType<T>().ToArray();
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> Layers =
            new Dictionary<string, int> { { "Default", 0 }, { "Enemies", 19 }, { "ScanNode", 22 } };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int l) ? l : -1;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Random
    {
        internal static System.Random rng = new System.Random(1);
        /// <summary>
        /// Unity's float Range can return the maximum, and its seed differs per run. Here
        /// NextDouble never reaches 1, so the maximum is never returned, and the seed is fixed at 1
        /// (reset by Reset) so every run repeats.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    /// <summary>
    /// The host's part: the engine's frame. Step advances game time and runs what Unity runs in a
    /// frame, for live objects only; Reset empties the scene for a new run.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Reset()
        {
            objects.Clear();
            pendingDestroys.Clear();
            Time.time = 0f;
            Random.rng = new System.Random(1);
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            List<MonoBehaviour> scripts = objects.OfType<MonoBehaviour>().Where(b => b.runs).ToList();
            foreach (MonoBehaviour b in scripts.Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            // Only Start and Update are sent; FixedUpdate, LateUpdate, OnEnable and OnDisable
            // never run in this stub.
            foreach (MonoBehaviour b in scripts.Where(b => b.runs)) Send(b, "Update");
            // In Unity, disabling a script leaves its coroutines running, and deactivating its
            // object stops them. Here both cases merely skip the coroutines while `runs` is false,
            // and they resume later.
            foreach (MonoBehaviour b in objects.OfType<MonoBehaviour>().Where(b => b.runs).ToList())
                foreach (Coroutine c in b.coroutines.Where(c => c.wakeAt <= Time.time).ToList())
                    if (b.runs) RunAs(b, () => b.Advance(c));
            foreach (AI.NavMeshAgent a in objects.OfType<AI.NavMeshAgent>().Where(a => a.runs).ToList()) a.Move(dt);
            foreach (var due in pendingDestroys.Where(d => d.at <= Time.time).ToList())
            {
                pendingDestroys.Remove(due);
                DestroyNow(due.obj);
            }
        }

        /// <summary>Runs an object's code as its own network peer, as each peer's game would.</summary>
        private static void RunAs(Component c, Action a)
        {
            if (c.gameObject.peer != null) c.gameObject.peer.Run(a);
            else a();
        }

        /// <summary>Calls a message such as Update by name, private or public, as Unity does.</summary>
        private static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            RunAs(b, () =>
            {
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            });
        }

        internal static void Awaken(GameObject g)
        {
            if (!g.live || !g.activeInHierarchy) return;
            foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            foreach (Transform child in g.transform.children.ToList()) Awaken(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToList()) Kill(c);
                g.transform.parentT?.children.Remove(g.transform);
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
            // No OnDestroy message is sent on destruction, unlike Unity.
            Kill(obj);
        }

        private static void Kill(Object obj)
        {
            obj.destroyed = true;
            objects.Remove(obj);
            if (obj is MonoBehaviour b) b.coroutines.Clear();
        }
    }
}
