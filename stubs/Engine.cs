// Plain stand-in for the Unity engine: the player loop that the host drives, one frame a call, with
// scene loading, the behaviours' messages, coroutines, invokes and delayed destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal class Invoke
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float next, rate;
        }

        // The host registers a builder for each build index.
        public static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invoke> invokes = new List<Invoke>();
        internal static readonly List<(Object target, float time)> later = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool loaded;
        internal static int frame, activeScene;
        internal static int? pendingScene;

        internal static MethodInfo Method(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                methods[(type, name)] = m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            return m;
        }

        // Forgets every object, scene, setting and input: a new play session.
        public static void Reset()
        {
            scenes.Clear(); objects.Clear(); behaviours.Clear(); coroutines.Clear(); invokes.Clear(); later.Clear();
            PlayerPrefs.values.Clear();
            Input.heldButtons.Clear(); Input.heldKeys.Clear(); Input.lastButtons.Clear(); Input.lastKeys.Clear();
            loaded = false; frame = 0; activeScene = 0; pendingScene = null;
            Time.time = 0; Time.timeScale = 1; Application.quitRequested = false;
        }

        public static void Frame(float deltaTime)
        {
            frame++;
            if (pendingScene is int index)
            {
                LoadScene(index);
            }
            Time.time += deltaTime * Time.timeScale;

            MonoBehaviour[] live = behaviours.ToArray();
            // A behaviour added since the last frame first gets Awake in this pass, unlike Unity,
            // which calls Awake inside AddComponent when the object is active.
            foreach (MonoBehaviour b in live.Where(Active)) b.Wake();
            foreach (MonoBehaviour b in live.Where(b => Active(b) && !b.started))
            {
                b.started = true;
                b.Call("Start");
            }
            foreach (MonoBehaviour b in live.Where(Active)) b.Call("Update");

            foreach (Coroutine c in coroutines.ToArray().Where(c => c.wait is not WaitForEndOfFrame && c.frame < frame && Time.time >= c.until))
            {
                c.Step();
            }
            foreach (Invoke i in invokes.ToArray().Where(i => Time.time >= i.next))
            {
                i.next += i.rate;
                if (i.owner) Method(i.owner.GetType(), i.method).Invoke(i.owner, null);
                else invokes.Remove(i);
            }
            foreach (Coroutine c in coroutines.ToArray().Where(c => c.wait is WaitForEndOfFrame))
            {
                c.Step();
            }
            foreach (var d in later.Where(d => Time.time >= d.time).ToArray())
            {
                later.Remove(d);
                Object.Destroy(d.target);
            }

            objects.RemoveAll(g => !g);
            behaviours.RemoveAll(b => !b);
            Input.lastButtons = new HashSet<int>(Input.heldButtons);
            Input.lastKeys = new HashSet<KeyCode>(Input.heldKeys);
        }

        private static bool Active(MonoBehaviour b) => b && b.gameObject.activeInHierarchy;

        // Destroys every scene object not kept by DontDestroyOnLoad, builds the scene, then wakes it.
        private static void LoadScene(int index)
        {
            pendingScene = null;
            foreach (GameObject g in objects.Where(g => g.transform.parent == null && !g.persistent).ToArray())
            {
                g.Kill();
            }
            loaded = true;
            activeScene = index;
            int first = behaviours.Count;
            scenes[index]();
            foreach (MonoBehaviour b in behaviours.Skip(first).ToArray()) b.Wake();
        }
    }
}
