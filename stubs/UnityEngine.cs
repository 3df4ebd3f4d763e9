/*
 * Stand-in for the Unity engine (not the real one): game objects with components, a frame loop
 * that sends MonoBehaviour messages, positions, the Mathf helpers, key input, and a GUI whose
 * "screen" is standard error. Only the members that VoiceGrunts and the game stand-in call are here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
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
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Abs(int value) => Math.Abs(value);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and sends it Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, nonPublic: true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
                EngineLoop.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>Objects here have no parents, so this searches the component's own object.</summary>
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    /// <summary>
    /// The engine's player loop: Awake when a behaviour is added, then each frame Start (once, on
    /// its first frame), Update and OnGUI. Keys pressed before a frame are down during that frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            behaviour.Send("Awake");
        }

        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToList().Where(b => !b.Started))
            {
                behaviour.Started = true;
                behaviour.Send("Start");
            }

            foreach (MonoBehaviour behaviour in Behaviours.ToList())
                behaviour.Send("Update");
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
                behaviour.Send("OnGUI");
            Input.KeysDown.Clear();
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>Presses a key for the next frame; the host's keyboard.</summary>
        public static void PressKey(KeyCode key) => KeysDown.Add(key);

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    /// <summary>Drawing prints what would appear on screen, once each time a label's text changes.</summary>
    public static class GUI
    {
        private static readonly Dictionary<Rect, string> Screen = new Dictionary<Rect, string>();

        public static void Label(Rect position, string text)
        {
            if (Screen.TryGetValue(position, out string shown) && shown == text)
                return;
            Screen[position] = text;
            Console.Error.WriteLine($"[Screen] {text}");
        }
    }
}
