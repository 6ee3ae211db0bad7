// Stand-in for the Unity engine (UnityEngine), which can't be had here: a plain object tree with
// components, Awake and Update messages, coroutines, a clock and seeded random numbers, and only the
// members the plug-in calls. There is no level geometry and nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// This is only a null check. In Unity the operator also gives false for an object that has
        /// been destroyed, and this stub has no Destroy.
        /// </summary>
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and, as Unity does, sends it Awake (of any access).</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            (component as MonoBehaviour)?.Begin();
            return component;
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!activeSelf && !includeInactive)
                return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform)
                child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        /// <summary>
        /// This is a plain field that ignores the parent. In Unity, position is the world position
        /// and moves with the parent.
        /// </summary>
        public Vector3 position;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
            }
        }

        /// <summary>
        /// Only direct children are matched, by exact name. Unity's Find also follows a path of
        /// names through several levels, separated by slashes.
        /// </summary>
        public Transform Find(string name) => m_children.Find(child => child.gameObject.name == name);

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class Collider : Component
    {
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<(MonoBehaviour, MethodInfo)> s_updated = new List<(MonoBehaviour, MethodInfo)>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal void Begin()
        {
            MethodInfo update = Message("Update");
            if (update != null)
                s_updated.Add((this, update));
            Message("Awake")?.Invoke(this, null);
        }

        private MethodInfo Message(string name)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }

        /// <summary>Runs the routine at once up to its first yield, then on from the frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.MoveNext())
                s_coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => s_coroutines.Remove(routine);

        public void StopAllCoroutines() => s_coroutines.RemoveAll(coroutine => coroutine.m_owner == this);

        /// <summary>For the host's part: how many of this behaviour's coroutines are still running.</summary>
        public int RunningCoroutines => s_coroutines.Count(coroutine => coroutine.m_owner == this);

        internal static void RunFrame()
        {
            foreach ((MonoBehaviour behaviour, MethodInfo update) in s_updated.ToList())
            {
                // Only this object's own flag is checked. Unity also skips Update when a parent is
                // inactive or when the behaviour is disabled.
                if (behaviour.gameObject.activeSelf)
                    update.Invoke(behaviour, null);
            }
            foreach (Coroutine coroutine in s_coroutines.ToList())
            {
                if (s_coroutines.Contains(coroutine) && Time.time >= coroutine.m_resumeAt && !coroutine.MoveNext())
                    s_coroutines.Remove(coroutine);
            }
        }
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        internal float m_resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        internal bool MoveNext()
        {
            if (!m_routine.MoveNext())
                return false;
            m_resumeAt = Time.time + ((m_routine.Current as WaitForSeconds)?.m_Seconds ?? 0f);
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>
        /// The host's part, one frame: advances the clock, sends Update to each behaviour that
        /// declares one, and resumes the coroutines whose wait has passed.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            time += deltaTime;
            MonoBehaviour.RunFrame();
        }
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

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static void InitState(int seed) => s_random = new System.Random(seed);

        /// <summary>
        /// NextDouble never reaches 1, so the maximum is never returned, whereas Unity's float
        /// Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Physics
    {
        /// <summary>There is no level geometry here, so nothing ever blocks the line.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
    }
}
