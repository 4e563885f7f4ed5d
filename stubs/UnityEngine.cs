// Stand-in for the Unity engine: objects and their hierarchy, Instantiate, the Awake/Start/coroutine
// loop, audio, web requests for audio files and asset bundles, with only what this mod and the start
// call. It renders nothing and decodes no sound; Time.RunFrame() is the host's frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // == follows Unity: a destroyed object equals null.
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        internal virtual bool Destroyed => destroyed;

        public static bool operator ==(Object? a, Object? b) =>
            ReferenceEquals(a, b) || ((a is null || a.Destroyed) && (b is null || b.Destroyed));

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// Copies the object, or a GameObject with its whole hierarchy; references into what is
        /// copied point at the copies, arrays and lists are new ones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform? parent = null) where T : Object
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var o in original is GameObject g ? g.Tree(true).SelectMany(Parts) : [original])
                map[o] = o.MemberwiseClone();
            foreach (var copy in map.Values)
                for (var t = copy.GetType(); t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                                                  | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, Remap(f.GetValue(copy), map));
            var result = (T)map[original];
            result.name = original.name + "(Clone)";
            if (result is GameObject root)
            {
                root.transform.SetParent(parent);
                root.Wake();
            }
            return result;
        }

        private static IEnumerable<Object> Parts(GameObject g) => g.components.Prepend<Object>(g);

        private static object? Remap(object? value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.GetValueOrDefault(o, o);
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when list.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(list.GetType())!;
                    foreach (var e in list) newList.Add(Remap(e, map));
                    return newList;
                default:
                    return value;
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject g) g.transform.parent?.children.Remove(g.transform);
        }

        /// <summary>
        /// An empty body: Unity moves the object out of the scene so that a scene load keeps it,
        /// and here nothing changes.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        private static readonly HashSet<Component> Awoken = new();
        internal List<Component> components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        internal bool activeInHierarchy =>
            _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        internal override bool Destroyed => destroyed || transform.parent?.gameObject.Destroyed == true;

        public void SetActive(bool value)
        {
            _active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true)!;
            Attach(component);
            Wake();
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive) =>
            includeInactive || activeInHierarchy
                ? transform.children.SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this)
                : [];

        /// <summary>Runs Awake once on each component that is active in the hierarchy.</summary>
        internal void Wake()
        {
            foreach (var component in Tree(false).SelectMany(g => g.components).ToList())
            {
                if (!Awoken.Add(component)) continue;
                MonoBehaviour.Call(component, "Awake");
                if (component is MonoBehaviour behaviour) MonoBehaviour.Starting.Add(behaviour);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner = null!;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public override string name { get => owner.name; set => owner.name = value; }

        internal override bool Destroyed => owner.Destroyed;

        public T? GetComponent<T>() => owner.components.OfType<T>().FirstOrDefault();

        public Component[] GetComponents(Type type) => owner.components.Where(type.IsInstanceOfType).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            owner.Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();

        public Transform? parent { get; internal set; }

        public int childCount => children.Count;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = new(0, 0, 0, 1);

        public Vector3 localScale { get; set; } = new(1, 1, 1);

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            parent!.children.Remove(this);
            parent.children.Insert(index, this);
        }

        /// <summary>
        /// Local position, rotation and scale stay as they were, unlike Unity's SetParent(parent),
        /// which keeps the world position by default and so recomputes the local values.
        /// </summary>
        public void SetParent(Transform? newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Transform? Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                var next = current.children.FirstOrDefault(c => c.name == part);
                if (next is null) return null;
                current = next;
            }
            return current;
        }
    }

    public record struct Vector3(float x, float y, float z);

    public record struct Quaternion(float x, float y, float z, float w);

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Starting = new();
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> Routines = new();

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);

        /// <summary>Runs the routine up to its first yield, then once a frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity's StartCoroutine, this one returns no Coroutine handle, so a routine
            // cannot be stopped by handle; RunFrame drops it only when it ends or its owner is
            // destroyed.
            var stack = new Stack<IEnumerator>([routine]);
            if (Step(stack)) Routines.Add((this, stack));
        }

        // A yielded IEnumerator runs nested until it ends; anything else waits for the next frame.
        private static bool Step(Stack<IEnumerator> stack)
        {
            while (stack.TryPeek(out var top))
            {
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
                else return true;
            }
            return false;
        }

        internal static void RunFrame()
        {
            var routines = Routines.ToList();
            var starting = Starting.ToList();
            Starting.Clear();
            foreach (var behaviour in starting.Where(b => b != null)) Call(behaviour, "Start");
            foreach (var routine in routines)
                if (routine.owner == null || !Step(routine.stack)) Routines.Remove(routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public static class Time
    {
        /// <summary>The fixed step of each frame that the host runs.</summary>
        public static float unscaledDeltaTime => 0.02f;

        /// <summary>The host's frame: pending Starts, then the running coroutines.</summary>
        public static void RunFrame() => MonoBehaviour.RunFrame();
    }

    public static class Random
    {
        /// <summary>
        /// NextSingle never returns 1, while Unity's Random.value can return 1 as well as 0.
        /// </summary>
        public static float value => System.Random.Shared.NextSingle();

        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public class AudioClip : Object
    {
    }

    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV,
    }

    public class AudioSource : Component
    {
        public AudioClip? clip;
        public bool playOnAwake = true;
        public Audio.AudioMixerGroup? outputAudioMixerGroup;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// In this stub isPlaying stays true once set, even with no clip, because nothing is
        /// actually played; in Unity it turns false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = true;

        private void Awake()
        {
            if (playOnAwake) Play();
        }
    }

    /// <summary>
    /// Reads a bundle in the stand-in's own text format: a line per object, its depth by leading
    /// spaces; a line at depth 0 is an asset's name, the object taking its last '/' part; "name | clip"
    /// gives the object an AudioSource holding a blank clip of that name. Lines starting with # are
    /// skipped.
    /// </summary>
    public class AssetBundle
    {
        private readonly Dictionary<string, GameObject> _assets = new();

        public static AssetBundle? LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle();
            var open = new List<GameObject>();
            foreach (var line in File.ReadLines(path).Where(l => l.Trim() != "" && !l.StartsWith('#')))
            {
                var depth = line.Length - line.TrimStart().Length;
                var parts = line.Trim().Split('|', StringSplitOptions.TrimEntries);
                var go = new GameObject(parts[0].Split('/')[^1]);
                if (depth == 0) bundle._assets[parts[0]] = go;
                else go.transform.SetParent(open[depth - 1].transform);
                open.RemoveRange(depth, open.Count - depth);
                open.Add(go);
                if (parts.Length > 1) go.Attach(new AudioSource { clip = new AudioClip { name = parts[1] } });
            }
            return bundle;
        }

        public T? LoadAsset<T>(string name) where T : Object => _assets.GetValueOrDefault(name) as T;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
        }

        internal string uri = "";

        public DownloadHandler downloadHandler { get; internal set; } = null!;

        public Result result { get; private set; }

        public string? error { get; private set; }

        /// <summary>Reads the file that the file URI names; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                File.ReadAllBytes(new Uri(uri).LocalPath);
                result = Result.Success;
            }
            catch (IOException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation
    {
    }

    public class DownloadHandler
    {
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed;

        /// <summary>Decoding is the engine's: the clip is blank.</summary>
        public static AudioClip GetContent(UnityWebRequest request) => new();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new() { uri = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
