// Stand-in for the Unity engine: the objects, components and frame loop that the plugin and its
// host call, translation only, no rendering or physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.Scene.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored: this stub has no inactive objects, so the components of
        /// every descendant are returned.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndChildren().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        internal bool started;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new();
        private Vector3 localPosition;

        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Always the world z axis, whatever the rotation; in Unity, forward follows the
        /// transform's rotation.
        /// </summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            // The position is the parent's position plus a local offset; unlike in Unity, the
            // parent's rotation and scale play no part.
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => position + point;

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        internal IEnumerable<Transform> SelfAndChildren() => children.SelectMany(c => c.SelfAndChildren()).Prepend(this);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion
    {
        /// <summary>
        /// Unity's identity is (0, 0, 0, 1), not default(Quaternion); this stub's Quaternion holds
        /// no values at all.
        /// </summary>
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advances by 1/60 s each Engine.Frame; in Unity it follows real time.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// Kept in a file, one key=value a line, so a saved value is read back after a restart.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string filePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static Dictionary<string, float> values;

        // Where the host keeps them; setting it reads that file anew.
        public static string FilePath
        {
            get => filePath;
            set
            {
                filePath = value;
                values = null;
            }
        }

        private static Dictionary<string, float> Values => values ??= File.Exists(filePath)
            ? File.ReadAllLines(filePath).Select(l => l.Split('=')).ToDictionary(p => p[0], p => float.Parse(p[1], CultureInfo.InvariantCulture))
            : new Dictionary<string, float>();

        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = value;

        /// <summary>
        /// Prefs reach the file only when Save is called; Unity also writes them on application
        /// quit.
        /// </summary>
        public static void Save() =>
            File.WriteAllLines(filePath, Values.Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture)));
    }

    public class AudioClip : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop; in Unity it turns false when a clip that does not loop
        /// ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;

        /// <summary>
        /// Writes a console line instead of playing the clip.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot) => Console.WriteLine("[sound] " + gameObject.name + " plays " + oneShot.name);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> Files = new();
        private readonly Object[] assets;

        private AssetBundle(Object[] assets)
        {
            this.assets = assets;
        }

        // The host's part: a bundle file placed at that path.
        public static void Place(string path, params Object[] assets) => Files[Path.GetFullPath(path)] = new AssetBundle(assets);

        public static AssetBundle LoadFromFile(string path) => Files.GetValueOrDefault(Path.GetFullPath(path));

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    /// <summary>
    /// The engine's frame loop, run by the host: Start once, then Update and LateUpdate of every
    /// enabled behaviour, then time steps 1/60 s. Methods are found by name, whatever their access.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new();

        // A new game start: nothing of the last scene stays live.
        public static void Clear() => Scene.Clear();

        public static void Frame()
        {
            var behaviours = Scene.SelectMany(g => g.components).OfType<Behaviour>().Where(b => b.enabled).ToList();
            foreach (var b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            behaviours.ForEach(b => Call(b, "Update"));
            behaviours.ForEach(b => Call(b, "LateUpdate"));
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
        }

        internal static void Call(Component target, string method)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (found != null)
                {
                    found.Invoke(target, null);
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}
