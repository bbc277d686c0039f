// Stand-in for the Unity engine (UnityEngine): the GameObject/Transform hierarchy, components and their
// lifecycle (Awake, OnEnable, Start, Update, OnDisable, OnDestroy), coroutines, scenes and the small value
// types that the plugin and the game stand-in use. Nothing is rendered; Engine.RunFrame advances one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52 }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int nextId;
        internal bool destroyed;
        internal readonly int id = Interlocked.Increment(ref nextId);
        string objectName;
        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        /// <summary>
        /// Returns the name alone, unlike Unity, whose Object.ToString appends the type in
        /// parentheses, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            Engine.DeferAwake++;
            try
            {
                clone = source.CloneTree(map);
                clone.name = source.name + "(Clone)";
                clone.transform.SetParent(parent, worldPositionStays);
                foreach (var pair in map) if (pair.Key is Component from) ((Component)pair.Value).CopyFieldsFrom(from, map);
            }
            finally { Engine.DeferAwake--; }
            Engine.AwakeTree(clone);
            return (T)map[original];
        }

        public static void Destroy(Object obj)
        {
            if (obj) lock (Engine.PendingDestroy) Engine.PendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            // An object that has a parent is skipped silently here, unlike Unity, which logs a
            // warning that DontDestroyOnLoad only works for root GameObjects.
            if (go == null || go.IsAsset || go.transform.parent != null) return;
            go.SceneName = Engine.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().Where(x => x).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal string SceneName;
        internal bool IsAsset;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            IsAsset = asset;
            // Every object starts with a RectTransform here, unlike Unity, where a plain
            // GameObject gets a Transform and only UI objects get a RectTransform, so code casting
            // any transform to RectTransform succeeds in this stub.
            Components.Add(new RectTransform { gameObject = this });
            if (!asset)
            {
                SceneName = Engine.ActiveScene;
                lock (Engine.Roots) Engine.Roots.Add(this);
            }
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => !IsAsset && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is Behaviour b && activeInHierarchy && Engine.DeferAwake == 0) Engine.Wake(b);
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Engine.Tree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.Where(c => !c.destroyed).OfType<T>()).ToArray();

        /// <summary>Finds an active object by name, or by a path from a root object.</summary>
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.Split(new[] { '/' }, 2);
                foreach (var root in Engine.RootsNow().Where(r => r.name == parts[0]))
                    if (root.transform.Find(parts[1]) is Transform t && t && t.gameObject.activeInHierarchy) return t.gameObject;
                return null;
            }
            return Engine.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name, false) { active = active, hideFlags = hideFlags };
            map[this] = clone;
            map[transform] = clone.transform;
            for (int i = 1; i < Components.Count; i++)
            {
                var copy = (Component)Activator.CreateInstance(Components[i].GetType(), true);
                copy.gameObject = clone;
                clone.Components.Add(copy);
                map[Components[i]] = copy;
            }
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.CloneTree(map).transform.SetParent(clone.transform, false);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        static readonly Type[] EngineTypes = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };

        /// <summary>Copies the serialized state of a component, pointing references inside the copied hierarchy at their copies.</summary>
        internal virtual void CopyFieldsFrom(Component from, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)this).enabled = fb.enabled;
            // All instance fields, private and non-serialized ones included, are copied to the
            // clone, unlike Unity's Instantiate, which copies only serialized fields and leaves
            // the rest at their defaults.
            for (Type t = GetType(); t != null && !EngineTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case UnityEventBase e: return e.Clone();
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
                default: return value;
            }
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(c => c.Root == routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(c => c == routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(c => c.Owner == this);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        Transform parentTransform;
        public Vector3 localScale = Vector3.one;
        public Vector3 eulerAngles;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        /// <summary>
        /// worldPositionStays is ignored and no position is adjusted, unlike Unity, which changes
        /// local position, rotation and scale to keep the world pose when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            if (parentTransform != null) parentTransform.Children.Remove(this);
            else lock (Engine.Roots) Engine.Roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.Children.Add(this);
            else if (!gameObject.IsAsset) lock (Engine.Roots) Engine.Roots.Add(gameObject);
            if (newParent != null) gameObject.SceneName = newParent.gameObject.SceneName;
            if (Engine.DeferAwake == 0) Engine.ActivationChanged(gameObject, was);
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform == null) return;
            parentTransform.Children.Remove(this);
            parentTransform.Children.Insert(0, this);
        }

        /// <summary>Finds a child, active or not, by name or by a path of names.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal override void CopyFieldsFrom(Component from, Dictionary<Object, Object> map)
        {
            var t = (Transform)from;
            localScale = t.localScale; eulerAngles = t.eulerAngles;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new(100, 100);
        public Vector3 anchoredPosition3D;
        public Vector2 offsetMin, offsetMax;

        public Vector2 anchoredPosition { get => anchoredPosition3D; set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z); }
        /// <summary>
        /// The rect always starts at 0,0 here, unlike Unity, where its origin depends on the pivot:
        /// the default centred pivot with size 100 by 100 gives a rect at -50,-50.
        /// </summary>
        public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);

        internal override void CopyFieldsFrom(Component from, Dictionary<Object, Object> map)
        {
            base.CopyFieldsFrom(from, map);
            var t = (RectTransform)from;
            sizeDelta = t.sizeDelta; anchoredPosition3D = t.anchoredPosition3D; offsetMin = t.offsetMin; offsetMax = t.offsetMax;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new();
        internal object Waiting;
        internal bool Done;
    }

    public class AsyncOperation
    {
        public virtual bool isDone { get; internal set; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public byte[] Data;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }

    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new();

        /// <summary>
        /// Reads the canvas layout: one line per object, "Prefab.prefab/Path/To/Child: Component ...",
        /// parents made by their children, line order being sibling order. Anything else fails as a real bundle load does.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var bundle = new AssetBundle();
            foreach (string raw in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int colon = line.IndexOf(':');
                if (colon < 0) return null;
                string[] path = line.Substring(0, colon).Trim().Split('/');
                if (!path[0].EndsWith(".prefab")) return null;
                if (!bundle.assets.TryGetValue(path[0], out GameObject current))
                    bundle.assets[path[0]] = current = new GameObject(path[0].Substring(0, path[0].Length - 7), true);
                foreach (string part in path.Skip(1))
                {
                    Transform child = current.transform.Find(part);
                    if (child == null)
                    {
                        child = new GameObject(part, true).transform;
                        child.SetParent(current.transform, false);
                    }
                    current = child.gameObject;
                }
                foreach (string typeName in line.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Type type = Engine.ComponentType(typeName);
                    if (type == null) return null;
                    current.AddComponent(type);
                }
            }
            return bundle;
        }

        public Object LoadAsset(string name) => assets.TryGetValue(name, out GameObject go) ? go : null;
    }

    /// <summary>Drives the stand-in: scene loading, frames, coroutines and end-of-frame destruction.</summary>
    public static class Engine
    {
        public const string DontDestroyScene = "DontDestroyOnLoad";
        internal static readonly List<GameObject> Roots = new();
        internal static readonly List<Object> PendingDestroy = new();
        static readonly List<Coroutine> Coroutines = new();
        static readonly Dictionary<string, Action> SceneBuilders = new();
        internal static int DeferAwake;
        internal static string ActiveScene = "";
        static string pendingScene;

        public static int FrameCount { get; private set; }
        /// <summary>Milliseconds a frame lasts at least, so that the stand-in runs at a steady pace.</summary>
        public static int FrameMilliseconds = 10;

        public static void RegisterScene(string name, Action builder) => SceneBuilders[name] = builder;

        public static List<GameObject> RootsNow() { lock (Roots) return Roots.ToList(); }

        internal static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.Children.ToList())
                foreach (var g in Tree(child.gameObject)) yield return g;
        }

        internal static IEnumerable<GameObject> AllObjects() => RootsNow().SelectMany(Tree).Where(g => g);

        internal static Type ComponentType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "GameLibs").SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));

        internal static void Call(Behaviour b, string method)
        {
            for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        internal static void Wake(Behaviour b)
        {
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabled && b && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        /// <summary>Wakes or disables a hierarchy whose activity changed from was.</summary>
        internal static void ActivationChanged(GameObject root, bool was)
        {
            if (!was && root.activeInHierarchy) AwakeTree(root);
            else if (was && !root.activeInHierarchy) DisableTree(root);
        }

        internal static void AwakeTree(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (var g in Tree(root).ToList())
                if (g.activeInHierarchy)
                    foreach (var b in g.Components.OfType<Behaviour>().ToList()) Wake(b);
        }

        internal static void DisableTree(GameObject root)
        {
            foreach (var g in Tree(root).ToList())
                foreach (var b in g.Components.OfType<Behaviour>().ToList())
                    if (b.awoken && b.enabled)
                    {
                        if (b is MonoBehaviour mb) StopCoroutines(c => c.Owner == mb);
                        Call(b, "OnDisable");
                    }
        }

        public static void LoadScene(string name) => pendingScene = name;

        static void LoadPendingScene()
        {
            string name = pendingScene;
            pendingScene = null;
            if (!SceneBuilders.TryGetValue(name, out Action builder)) { Debug.LogError($"Scene '{name}' couldn't be loaded."); return; }
            foreach (var root in RootsNow().Where(r => r.SceneName != DontDestroyScene)) DestroyNow(root);
            ActiveScene = name;
            var before = RootsNow();
            DeferAwake++;
            try { builder(); }
            finally { DeferAwake--; }
            foreach (var root in RootsNow().Except(before)) AwakeTree(root);
            SceneManager.OnSceneLoaded(new Scene(name));
        }

        /// <summary>Loads a scene at once, as the player does with its first scene.</summary>
        public static void LoadFirstScene(string name) { pendingScene = name; LoadPendingScene(); }

        public static void RunFrame()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            if (pendingScene != null) LoadPendingScene();
            var behaviours = AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<MonoBehaviour>()).Where(b => b.awoken && b.enabled).ToList();
            foreach (var b in behaviours.Where(b => !b.started).ToList())
            {
                if (!b || !b.isActiveAndEnabled) continue;
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours) if (b && b.started && b.isActiveAndEnabled) Call(b, "Update");
            StepCoroutines();
            List<Object> dying;
            lock (PendingDestroy) { dying = PendingDestroy.ToList(); PendingDestroy.Clear(); }
            foreach (var o in dying) DestroyNow(o);
            FrameCount++;
            int rest = FrameMilliseconds - (int)watch.ElapsedMilliseconds;
            if (rest > 0) Thread.Sleep(rest);
        }

        static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var g in Tree(go).ToList())
                {
                    foreach (var c in g.Components.ToList()) DestroyComponent(c);
                    g.destroyed = true;
                }
                if (go.transform.parent != null) go.transform.parent.Children.Remove(go.transform);
                else lock (Roots) Roots.Remove(go);
            }
            else if (o is Component c && !(c is Transform))
            {
                DestroyComponent(c);
                c.gameObject.Components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.awoken)
            {
                if (b is MonoBehaviour mb) StopCoroutines(x => x.Owner == mb);
                if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Root = routine };
            co.Stack.Push(routine);
            lock (Coroutines) Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(Func<Coroutine, bool> which)
        {
            lock (Coroutines)
                foreach (var c in Coroutines.Where(which).ToList()) { c.Done = true; Coroutines.Remove(c); }
        }

        static void StepCoroutines()
        {
            List<Coroutine> now;
            lock (Coroutines) now = Coroutines.ToList();
            foreach (var co in now)
            {
                if (co.Done) continue;
                if (!co.Owner || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; lock (Coroutines) Coroutines.Remove(co); continue; }
                if (co.Waiting is AsyncOperation op && !op.isDone) continue;
                if (co.Waiting is Coroutine other && !other.Done) continue;
                Step(co);
            }
        }

        static void Step(Coroutine co)
        {
            co.Waiting = null;
            while (!co.Done && co.Stack.Count > 0)
            {
                bool moved;
                try { moved = co.Stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); moved = false; co.Stack.Clear(); }
                if (!moved) { co.Stack.Pop(); continue; }
                object current = co.Stack.Peek().Current;
                if (current is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Waiting = current;
                return;
            }
            co.Done = true;
            lock (Coroutines) Coroutines.Remove(co);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        /// <summary>
        /// Each channel is rounded without first being clamped to 0..1, unlike Unity, which clamps,
        /// so a channel of 1.5 gives 382.5 here, rounded to 382 and cast to byte as 126, where
        /// Unity gives 255.
        /// </summary>
        public static implicit operator Color32(Color c) => new((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255));
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        /// <summary>Game time: the stand-in runs 60 frames a second.</summary>
        public static float time => Engine.FrameCount / 60f;
    }

    public static class Random
    {
        static readonly System.Random random = new();
        public static int Range(int minInclusive, int maxExclusive) { lock (random) return random.Next(minInclusive, maxExclusive); }
    }

    public static class Application
    {
        /// <summary>
        /// Only writes the address to the console, unlike Unity, which opens it in the system
        /// browser or handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine($"[Application] OpenURL {url}");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info   : Unity Log] {message}");
        public static void LogWarning(object message) => Console.WriteLine($"[Warning: Unity Log] {message}");
        public static void LogError(object message) => Console.WriteLine($"[Error  : Unity Log] {message}");
        public static void LogException(Exception e) => Console.WriteLine($"[Error  : Unity Log] {e}");
    }

    namespace Rendering { public enum ShadowCastingMode { Off, On } }

    public static class SplashScreen
    {
        public enum StopBehavior { StopImmediate, FadeOut }
        /// <summary>The splash shows for this many frames unless Stop is called first.</summary>
        public const int Frames = 60;
        static int stopped;
        static bool finishedLogged;

        public static bool isFinished
        {
            get
            {
                if (Volatile.Read(ref stopped) != 0) return true;
                if (Engine.FrameCount < Frames) return false;
                if (!finishedLogged) { finishedLogged = true; Console.WriteLine("[Unity] Splash screen finished"); }
                return true;
            }
        }

        public static void Stop(StopBehavior behavior)
        {
            if (Engine.FrameCount >= Frames) return;
            if (Interlocked.Exchange(ref stopped, 1) == 0) Console.WriteLine($"[Unity] Splash screen stopped at frame {Engine.FrameCount}");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new(Engine.ActiveScene);
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        internal static void OnSceneLoaded(Scene scene)
        {
            foreach (var handler in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
                try { ((Action<Scene, LoadSceneMode>)handler)(scene, LoadSceneMode.Single); }
                catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.EventSystems { public class EventSystem : Behaviour { } }

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Clone();
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke()
        {
            foreach (var l in listeners.ToList())
                try { l(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal override UnityEventBase Clone()
        {
            var copy = (UnityEvent)MemberwiseClone();
            // Runtime listeners added with AddListener are copied into the clone, unlike Unity,
            // where Instantiate keeps only the persistent listeners and the copy starts without
            // the runtime ones.
            copy.listeners = listeners.ToList();
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg)
        {
            foreach (var l in listeners.ToList())
                try { l(arg); } catch (Exception e) { Debug.LogException(e); }
        }
        internal override UnityEventBase Clone()
        {
            var copy = (UnityEvent<T0>)MemberwiseClone();
            copy.listeners = listeners.ToList();
            return copy;
        }
    }
}
