// Stand-in for the Unity engine (and UnhollowerRuntimeLib's Cast), which cannot run here: a flat scene of
// live objects, game time advanced by Time.Frame, coroutines, sphere physics and the placeholder asset bundle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum ForceMode { Impulse = 1 }

    /// <summary>
    /// Has no alpha channel, unlike Unity's Color, whose red and white carry alpha 1.
    /// </summary>
    public struct Color
    {
        public float r, g, b;
        public static Color red => new Color { r = 1 };
        public static Color white => new Color { r = 1, g = 1, b = 1 };
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public float magnitude => MathF.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        // Rotates v: v + 2w(u × v) + 2u × (u × v), with u the vector part.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2;
            return v + t * q.w + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => rng.Next(min, max);
        static float Value() => (float)rng.NextDouble() * 2 - 1;
        public static Quaternion rotation
        {
            get
            {
                var (v, w) = (new Vector3(Value(), Value(), Value()), Value());
                var n = MathF.Sqrt(Vector3.Dot(v, v) + w * w);
                return new Quaternion(v.x / n, v.y / n, v.z / n, w / n);
            }
        }
    }

    public class WaitForSeconds
    {
        public float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time, deltaTime, timeScale = 1;
        static readonly List<(IEnumerator routine, float wake)> routines = new();
        static readonly List<(Object obj, float due)> destroys = new();

        internal static void Start(IEnumerator routine) => Step(routine);
        internal static void Destroy(Object obj, float t) => destroys.Add((obj, time + t));

        // Runs the routine to its next yield: null waits a frame, WaitForSeconds waits game time.
        static void Step(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add((routine, routine.Current is WaitForSeconds w ? time + w.seconds : time));
        }

        /// <summary>Runs one frame of the given seconds, scaled by timeScale.</summary>
        public static void Frame(float seconds)
        {
            deltaTime = seconds * timeScale;
            time += deltaTime;
            foreach (var r in routines.Where(r => r.wake <= time).ToList())
            {
                routines.Remove(r);
                Step(r.routine);
            }
            foreach (var d in destroys.Where(d => d.due <= time).ToList())
            {
                destroys.Remove(d);
                GameObject.scene.Remove(d.obj as GameObject);
            }
        }
    }

    public class Object
    {
        static int ids;
        readonly int id = ++ids;
        public string name;
        public HideFlags hideFlags;
        public int GetInstanceID() => id;
        /// <summary>
        /// Removal waits for a Time.Frame at or past the due time, and only GameObjects leave the
        /// scene. Unity destroys at the end of the frame and also removes destroyed components.
        /// </summary>
        public static void Destroy(Object obj, float t = 0) => Time.Destroy(obj, t);
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.scene.Where(g => g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer, activeSelf = original.activeSelf };
            copy.transform.localScale = original.transform.localScale;
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var c in original.components.Where(c => c is not Transform)) copy.Add((Component)c.MemberwiseClone());
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new();
        internal readonly List<Component> components = new();
        public int layer;
        public bool activeSelf = true;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Add(new Transform());
            scene.Add(this);
        }

        internal Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (value && !activeSelf)
                foreach (var p in components.OfType<ParticleSystem>()) p.started = Time.time;
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name => gameObject.name;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        /// <summary>
        /// Position is a plain field, so moving a parent does not move its children here, unlike
        /// Unity.
        /// </summary>
        public Vector3 position, localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent;
        public Transform root => parent == null ? this : parent.root;
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public float mass = 1;
        public Vector3 velocity;
        /// <summary>
        /// upwardsModifier and mode are ignored: the push is always an impulse along the line from
        /// the centre, with force scaled by 1 - distance/radius and divided by mass.
        /// </summary>
        public void AddExplosionForce(float force, Vector3 position, float radius, float upwardsModifier, ForceMode mode)
        {
            var away = transform.position - position;
            velocity += away.normalized * (force * Mathf.Clamp(1 - away.magnitude / radius, 0, 1) / mass);
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Only each collider's centre is tested against the radius, while Unity tests the
        /// collider's shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();

        // Each collider is taken as a sphere of diameter localScale.x around its position.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var d = direction.normalized;
            return Object.FindObjectsOfType<Collider>().Any(c =>
            {
                if ((1 << c.gameObject.layer & layerMask) == 0) return false;
                var p = c.transform.position;
                // A collider around the origin counts as a hit here; Unity's Raycast skips
                // colliders that contain its origin.
                var along = Mathf.Clamp(Vector3.Dot(p - origin, d), 0, maxDistance);
                return Vector3.Distance(origin + d * along, p) <= c.transform.localScale.x / 2;
            });
        }
    }

    public class Light : Component { public float range, intensity; }

    public class ParticleSystem : Component
    {
        internal float started = float.NegativeInfinity;
        public float duration = 1;
        public bool isPaused;
        public bool isPlaying => gameObject.activeSelf && Time.time < started + duration;
    }

    public class AudioMixerGroup : Object { }
    public class AudioClip : Object { public float length; }

    public class AudioSource : Component
    {
        public float spatialBlend, pitch = 1, volume = 1;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;
        public bool isPlaying;
        /// <summary>
        /// isPlaying stays true once set; Unity clears it when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    /// <summary>
    /// The placeholder bundle: one line per asset, its path, then the prefab's component types
    /// or the clip's length in seconds.
    /// </summary>
    public class AssetBundle : Object
    {
        string[] lines;
        public static AssetBundle LoadFromMemory(byte[] binary) =>
            new AssetBundle { lines = Encoding.UTF8.GetString(binary).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) };

        public Object LoadAsset(string name)
        {
            // A name the bundle lacks throws here, where Unity's LoadAsset returns null.
            var parts = lines.Select(l => l.Split(' ')).FirstOrDefault(p => p[0] == name);
            var assetName = System.IO.Path.GetFileNameWithoutExtension(name);
            if (!name.EndsWith(".prefab"))
                return new AudioClip { name = assetName, length = float.Parse(parts[1], CultureInfo.InvariantCulture) };
            var prefab = new GameObject(assetName) { activeSelf = false };
            GameObject.scene.Remove(prefab);
            foreach (var type in parts.Skip(1)) prefab.Add((Component)Activator.CreateInstance(Type.GetType("UnityEngine." + type, true)));
            return prefab;
        }
    }
}

namespace UnhollowerRuntimeLib
{
    public static class CastExtensions
    {
        public static T Cast<T>(this UnityEngine.Object obj) where T : UnityEngine.Object => (T)obj;
    }
}
