// Stand-in for the Unity engine (UnityEngine): not Unity, only the members that the game's scripts
// in src/ and the start in example/ call, so that the real scripts run outside the engine.
// The game is 2D: a rotation is an angle about the z axis, and a collider is a circle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only a GameObject can be destroyed in this stub: any other Object fails the cast with an
        /// InvalidCastException. Unity's Destroy also removes a single component.
        /// </summary>
        public static void Destroy(Object obj) => Engine.doomed.Add((GameObject)obj);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, null, copies);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var component in copies.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object inside && copies.TryGetValue(inside, out var twin))
                            field.SetValue(component, twin);
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name) { tag = original.tag, activeSelf = original.activeSelf };
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.components.Skip(1))
            {
                // MemberwiseClone copies every field, private and unserialized ones included, and
                // shares any list a field holds. Unity's Instantiate copies only serialized data.
                var twin = component.Clone();
                twin.gameObject = copy;
                // Copies are not awoken here; their Awake and Start wait for the next frame's
                // Begin. Unity calls Awake on an active copy inside Instantiate itself.
                if (twin is MonoBehaviour behaviour) behaviour.awoken = behaviour.started = false;
                copy.components.Add(twin);
                copies[component] = twin;
            }
            foreach (var child in original.transform.children.ToList())
                Copy(child.gameObject, copy.transform, copies);
            return copy;
        }
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public bool activeSelf = true;
        public bool destroyed;
        public readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            Engine.scene.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public static GameObject Find(string name) => Engine.scene.FirstOrDefault(g => g.name == name && !g.destroyed && g.activeInHierarchy);

        public void SendMessage(string method, object arg = null)
        {
            // A message that no behaviour implements is silently ignored in this stub. With
            // default options, Unity's SendMessage logs an error when there is no receiver.
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
                behaviour.Call(method, arg);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        internal void Call(string method, object arg = null)
        {
            var found = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (found != null) found.Invoke(this, found.GetParameters().Length == 0 ? null : new[] { arg });
        }

        public void StartCoroutine(string method) => StartCoroutine((IEnumerator)GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null));

        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Engine.Coroutine { owner = this, routine = routine };
            if (running.Step()) Engine.coroutines.Add(running);
        }

        public void Invoke(string method, float time) => Engine.invokes.Add((this, method, Engine.time + time));
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public readonly List<Transform> children = new List<Transform>();
        Transform up;

        public Transform parent
        {
            get => up;
            set { up?.children.Remove(this); up = value; value?.children.Add(this); }
        }

        // Set on objects without a parent only, as the game does.
        public Vector3 position
        {
            get => up == null ? localPosition : up.position + up.rotation * Scaled(localPosition, up.localScale.x, up.localScale.y);
            set => localPosition = value;
        }

        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = value;
        }

        static Vector3 Scaled(Vector3 v, float x, float y) => new Vector3(v.x * x, v.y * y, v.z);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 up => new Vector2(0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta)
        {
            float distance = Distance(current, target);
            return distance <= maxDistanceDelta || distance == 0 ? target : current + (target - current) * (maxDistanceDelta / distance);
        }

        public static float Angle(Vector2 from, Vector2 to)
        {
            float lengths = from.magnitude * to.magnitude;
            return lengths == 0 ? 0 : MathF.Acos(Math.Clamp((from.x * to.x + from.y * to.y) / lengths, -1, 1)) * 180 / MathF.PI;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float angle; // degrees about the z axis

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { angle = z };
        public static Quaternion AngleAxis(float angle, Vector3 axis) => Euler(0, 0, axis.z < 0 ? -angle : angle);
        public static Quaternion operator *(Quaternion a, Quaternion b) => Euler(0, 0, a.angle + b.angle);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float turn = q.angle * MathF.PI / 180, cos = MathF.Cos(turn), sin = MathF.Sin(turn);
            return new Vector3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, v.z);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float difference = ((to.angle - from.angle) % 360 + 540) % 360 - 180;
            return Euler(0, 0, from.angle + Math.Clamp(difference, -maxDegreesDelta, maxDegreesDelta));
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        static readonly System.Random source = new System.Random();
        public static int Range(int min, int max) => source.Next(min, max);
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float timeScale = 1;
        /// <summary>
        /// Every frame here lasts exactly 0.02 s times timeScale, whereas Unity's deltaTime
        /// measures the real length of each frame.
        /// </summary>
        public static float deltaTime => Engine.frame * timeScale;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public class SerializeField : Attribute { }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Saves live only in this dictionary for the life of the process. Unity writes PlayerPrefs
        /// to storage, so they survive a restart.
        /// </summary>
        static readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        public static bool HasKey(string key) => saved.ContainsKey(key);
        public static string GetString(string key) => saved.TryGetValue(key, out var value) ? value : "";
        public static void SetString(string key, string value) => saved[key] = value;
        public static void DeleteAll() => saved.Clear();
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions fields = new JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), fields);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, fields);
    }

    public class Collider2D : Component
    {
        public float radius = 0.5f;
        public bool isTrigger;
    }

    public class Collision2D
    {
        public GameObject gameObject;
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float time;
        bool playing, paused;
        public bool isPlaying => playing && !paused && clip != null && time < clip.length;
        public void Play() { time = 0; playing = true; paused = false; }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        internal void Advance() { if (playing && !paused) time += Engine.frame; }
    }

    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class Camera : Component
    {
        public float orthographicSize = 5;
        public static Camera main => Engine.scene.FirstOrDefault(g => g.tag == "MainCamera" && !g.destroyed && g.activeInHierarchy)?.GetComponent<Camera>();

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float height = 2 * orthographicSize, width = height * Screen.width / Screen.height;
            return transform.position + new Vector3((position.x / Screen.width - 0.5f) * width, (position.y / Screen.height - 0.5f) * height, position.z);
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition;
    }

    public static class Screen
    {
        public static int width, height;
    }

    public class AsyncOperation
    {
        public float progress;
        public bool isDone;
    }

    // The host loop: what the engine does each frame of 0.02 s.
    public static class Engine
    {
        public const float frame = 0.02f;
        internal static double time;
        public static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<GameObject> doomed = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, double at)> invokes = new List<(MonoBehaviour, string, double)>();
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        internal class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
            public double until;

            public bool Step()
            {
                if (!routine.MoveNext()) return false;
                until = time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0);
                return true;
            }
        }

        // Keeps an object and its children out of the scene, as a prefab that only its copies enter.
        public static GameObject Prefab(GameObject original)
        {
            foreach (var g in Tree(original)) scene.Remove(g);
            return original;
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / frame); i++) Frame();
        }

        public static void Frame()
        {
            time += Time.deltaTime;
            UnityEngine.Advertisements.Advertisement.Deliver();
            Begin();
            if (Time.timeScale > 0)
            {
                foreach (var b in Behaviours()) b.Call("FixedUpdate");
                Contacts();
            }
            foreach (var c in coroutines.ToList())
            {
                // A coroutine here only waits while its object is inactive and continues once the
                // object is active again. Unity stops a coroutine for good when its GameObject is
                // deactivated.
                if (c.owner.gameObject.destroyed) coroutines.Remove(c);
                else if (c.owner.gameObject.activeInHierarchy && time + 1e-6 >= c.until && !c.Step()) coroutines.Remove(c);
            }
            foreach (var call in invokes.Where(i => time + 1e-6 >= i.at).ToList())
            {
                invokes.Remove(call);
                if (!call.owner.gameObject.destroyed && call.owner.gameObject.activeInHierarchy) call.owner.Call(call.method);
            }
            foreach (var source in Live().SelectMany(g => g.components.OfType<AudioSource>())) source.Advance();
            foreach (var g in doomed.ToList().SelectMany(Tree)) { g.destroyed = true; scene.Remove(g); }
            doomed.Clear();
            if (SceneManagement.SceneManager.Next() is string next)
            {
                foreach (var g in scene) g.destroyed = true;
                scene.Clear();
                coroutines.Clear();
                invokes.Clear();
                touching.Clear();
                SceneManagement.SceneManager.Build(next);
                Begin();
            }
        }

        // Awake, then Start, once for each behaviour that has become active.
        static void Begin()
        {
            foreach (var b in Behaviours().Where(b => !b.awoken)) { b.awoken = true; b.Call("Awake"); }
            foreach (var b in Behaviours().Where(b => !b.started)) { b.started = true; b.Call("Start"); }
        }

        static IEnumerable<GameObject> Tree(GameObject g) => g.transform.children.SelectMany(c => Tree(c.gameObject)).Prepend(g);
        static List<GameObject> Live() => scene.Where(g => !g.destroyed && g.activeInHierarchy).ToList();
        static List<MonoBehaviour> Behaviours() => Live().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        // Circles that begin to overlap: triggers get OnTriggerEnter2D, solid bodies OnCollisionEnter2D.
        static void Contacts()
        {
            var colliders = Live().SelectMany(g => g.components.OfType<Collider2D>()).ToList();
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider2D a = colliders[i], b = colliders[j];
                    // Only enter messages exist here. Unity also sends stay and exit messages, and
                    // reports contacts only when a Rigidbody2D is involved.
                    if (Vector2.Distance(a.transform.position, b.transform.position) >= a.radius + b.radius) continue;
                    now.Add((a, b));
                    if (touching.Contains((a, b))) continue;
                    if (a.isTrigger || b.isTrigger)
                    {
                        a.gameObject.SendMessage("OnTriggerEnter2D", b);
                        b.gameObject.SendMessage("OnTriggerEnter2D", a);
                    }
                    else
                    {
                        a.gameObject.SendMessage("OnCollisionEnter2D", new Collision2D { gameObject = b.gameObject });
                        b.gameObject.SendMessage("OnCollisionEnter2D", new Collision2D { gameObject = a.gameObject });
                    }
                }
            touching = now;
        }
    }
}
