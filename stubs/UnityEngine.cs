// Plain stand-in for the Unity engine: the objects, components and values that the game's scripts
// use, written from their calls. Engine.cs runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // False for null and for destroyed objects, as in Unity.
        public static implicit operator bool(Object o) => o is { destroyed: false };

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            GameObject copy = original.Copy(parent);
            copy.transform.position = position;
            foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>())
            {
                b.Wake();
            }
            return copy;
        }

        public static void Destroy(Object obj, float t = 0.0f)
        {
            if (t > 0)
            {
                Engine.later.Add((obj, Time.time + t));
            }
            else if (obj is GameObject g)
            {
                // A Destroy with no delay takes effect at once here, so the object tests false in
                // the same frame; Unity delays the destruction until after the current Update
                // loop.
                g.Kill();
            }
            else if (obj != null)
            {
                obj.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = (target as GameObject)?.transform ?? ((Component)target).transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.persistent = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        private readonly bool isAsset;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            // Before the first scene loads, a new object is an asset here that no Find call sees
            // and whose behaviours are never woken; in Unity a new GameObject always enters the
            // active scene.
            isAsset = !Engine.loaded;
            if (!isAsset) Engine.objects.Add(this);
            transform = Attach(new Transform());
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag, so Awake of a newly shown behaviour waits for the next frame; Unity
        /// calls it inside SetActive.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        /// <summary>
        /// Any string serves as a tag here; Unity throws for a tag that its tag list does not
        /// define.
        /// </summary>
        public static GameObject FindWithTag(string tag) =>
            Engine.objects.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && !isAsset) Engine.behaviours.Add(b);
            return c;
        }

        // Copies the object with its children and its components' field values.
        internal GameObject Copy(Transform parent)
        {
            // The copy keeps the name unchanged; Unity's Instantiate adds "(Clone)" to the copied
            // root's name.
            var g = new GameObject(name) { tag = tag, active = active };
            g.transform.parent = parent;
            g.transform.localPosition = transform.localPosition;
            g.transform.localScale = transform.localScale;
            foreach (Component c in components.Where(c => c is not Transform))
            {
                g.Attach(c.Clone());
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Copy(g.transform);
            }
            return g;
        }

        internal void Kill()
        {
            destroyed = true;
            components.ForEach(c => c.destroyed = true);
            transform.children.ForEach(c => c.gameObject.Kill());
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        /// <summary>
        /// A shallow copy: fields that point into the original hierarchy still point there, whereas
        /// Unity's Instantiate points them at the matching objects of the copy.
        /// </summary>
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 position
        {
            // The world position is just the sum of the parents' offsets; Unity also applies each
            // parent's rotation and scale.
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        // Setting the parent keeps the world position.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 world = position;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = world;
            }
        }

        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public Transform GetChild(int index) => children[index];
    }

    public class MonoBehaviour : Component
    {
        internal bool awake, started;

        internal void Call(string method) => Engine.Method(GetType(), method)?.Invoke(this, null);

        internal void Wake()
        {
            if (!awake && gameObject.activeInHierarchy)
            {
                awake = true;
                Call("Awake");
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.invokes.Add(new Engine.Invoke { owner = this, method = methodName, next = Time.time + time, rate = repeatRate });

        public void CancelInvoke(string methodName) => Engine.invokes.RemoveAll(i => i.owner == this && i.method == methodName);
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal float until;
        internal int frame;

        // Runs the coroutine up to its next yield; it ends with its behaviour.
        internal void Step()
        {
            frame = Engine.frame;
            // Here a coroutine ends only with its destroyed behaviour; in Unity it also ends when
            // the object is deactivated.
            if (!owner || !routine.MoveNext())
            {
                Engine.coroutines.Remove(this);
                return;
            }
            wait = routine.Current;
            if (wait is WaitForSeconds w) until = Time.time + w.seconds;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class WaitForEndOfFrame { }

    /// <summary>
    /// Equality of these records compares the floats exactly; Unity's == on vectors and colours
    /// also accepts values that differ by a tiny amount.
    /// </summary>
    public record struct Vector2(float x, float y)
    {
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public record struct Vector3Int(int x, int y, int z)
    {
        public static Vector3Int up => new Vector3Int(0, 1, 0);
        public static Vector3Int down => new Vector3Int(0, -1, 0);
        public static Vector3Int left => new Vector3Int(-1, 0, 0);
        public static Vector3Int right => new Vector3Int(1, 0, 0);
        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3Int operator *(Vector3Int a, int k) => new Vector3Int(a.x * k, a.y * k, a.z * k);
        public static Vector3Int RoundToInt(Vector3 v) =>
            new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public record struct Color(float r, float g, float b, float a = 1.0f);

    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Color color = new Color(1, 1, 1);
        public Sprite sprite;
        public int sortingOrder;
    }

    public class ParticleSystem : Component
    {
        internal Color startColor;
        public MainModule main => new MainModule { system = this };

        public struct MainModule
        {
            internal ParticleSystem system;
            public Color startColor { get => system.startColor; set => system.startColor = value; }
        }
    }

    public class Animator : Component
    {
        public string trigger { get; private set; }
        public void SetTrigger(string name) => trigger = name;
    }

    // Orthographic, on a fixed screen of 1600 by 900 pixels.
    public class Camera : Component
    {
        private const float Width = 1600, Height = 900;
        public float orthographicSize = 5;
        private float unitsPerPixel => 2 * orthographicSize / Height;

        public Vector3 ScreenToWorldPoint(Vector3 p) => transform.position +
            new Vector3((p.x - Width / 2) * unitsPerPixel, (p.y - Height / 2) * unitsPerPixel, p.z);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            return new Vector3(d.x / unitsPerPixel + Width / 2, d.y / unitsPerPixel + Height / 2, d.z);
        }
    }

    public class RuleTile : Tilemaps.TileBase { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public enum KeyCode { None, Escape }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
        // What the host holds for the next frame.
        public static readonly HashSet<int> heldButtons = new HashSet<int>();
        public static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
        internal static HashSet<int> lastButtons = new HashSet<int>();
        internal static HashSet<KeyCode> lastKeys = new HashSet<KeyCode>();

        public static bool GetMouseButton(int button) => heldButtons.Contains(button);
        public static bool GetMouseButtonDown(int button) => heldButtons.Contains(button) && !lastButtons.Contains(button);
        public static bool GetKeyDown(KeyCode key) => heldKeys.Contains(key) && !lastKeys.Contains(key);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory, and Engine.Reset clears them; Unity keeps PlayerPrefs
        /// between runs.
        /// </summary>
        internal static readonly Dictionary<string, int> values = new Dictionary<string, int>();
        public static int GetInt(string key) => values.GetValueOrDefault(key);
        public static void SetInt(string key, int value) => values[key] = value;
        public static bool HasKey(string key) => values.ContainsKey(key);
    }

    public static class Application
    {
        public static int targetFrameRate;
        public static bool quitRequested { get; internal set; }
        public static void Quit() => quitRequested = true;
    }

    public static class Time
    {
        public static float timeScale = 1.0f;
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Random
    {
        internal static System.Random source = new System.Random();
        public static int Range(int min, int max) => source.Next(min, max);
        /// <summary>
        /// The max is never returned here; Unity's float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
