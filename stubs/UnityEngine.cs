// Stand-in for the Unity engine: objects, components and their messages, a frame loop driven by
// the host, input, a few math types and GUI calls that draw nothing but keep what was drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;

        /// <summary>A component goes by its GameObject's name.</summary>
        public string name
        {
            get => this is Component component ? component.gameObject.name : m_name;
            set => m_name = value;
        }

        /// <summary>
        /// Takes effect at once here, while Unity destroys at the end of the frame. Child objects
        /// are left alone, unlike Unity, which destroys them too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                GameObject.s_all.Remove(go);
                foreach (Component component in go.m_components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                (component as MonoBehaviour)?.SendMessage("OnDestroy");
            }
            obj.m_destroyed = true;
        }

        /// <summary>
        /// Does nothing here, as there are no scene loads to survive.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            s_all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { m_gameObject = this };
            m_components.Add(component);
            (component as MonoBehaviour)?.SendMessage("Awake");
            return component;
        }

        /// <summary>
        /// The Transform is not in the component list, so GetComponent&lt;Transform&gt;() gives
        /// null here, unlike Unity.
        /// </summary>
        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return m_components.OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
    }

    public class Collider : Component
    {
    }

    public class MonoBehaviour : Component
    {
        private bool m_started;

        /// <summary>
        /// Runs one frame as the engine would: Start once for new behaviours, then Update and
        /// OnGUI of each live one; then time advances and the keys pressed for this frame are
        /// released.
        /// </summary>
        public static void RunFrame()
        {
            GUI.s_drawn.Clear();
            List<MonoBehaviour> behaviours = GameObject.s_all.SelectMany(go => go.m_components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.m_started))
            {
                behaviour.m_started = true;
                behaviour.SendMessage("Start");
            }
            foreach (string message in new[] { "Update", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.m_destroyed))
                {
                    behaviour.SendMessage(message);
                }
            }
            Time.time += Time.deltaTime;
            Input.s_pressed.Clear();
        }

        /// <summary>
        /// Calls only this behaviour's own method, the most derived one declared, and skips the
        /// other components on the object, unlike Unity's SendMessage.
        /// </summary>
        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : zero;

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Clamp(t, 0f, 1f);
        }
    }

    public static class Time
    {
        public static float time;
        /// <summary>
        /// Fixed step: every frame advances time by 0.02 s here, while Unity measures each frame.
        /// </summary>
        public static float deltaTime = 0.02f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Physics
    {
        /// <summary>
        /// Tests each collider's object position against the radius, while Unity tests the
        /// collider's shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return GameObject.s_all.SelectMany(go => go.GetComponents<Collider>())
                .Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
        }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space, Tab, Backspace, Return, Insert, Delete, Home, End, PageUp, PageDown,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        /// <summary>Host call: the keys go down in the next frame and are held through it.</summary>
        public static void Press(params KeyCode[] keys)
        {
            s_pressed.UnionWith(keys);
        }

        /// <summary>
        /// Both read the same set, so a held key cannot be told apart from one just pressed. In
        /// Unity, GetKeyDown is true only on the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);
        public static bool GetKey(KeyCode key) => s_pressed.Contains(key);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
    }

    public static class GUI
    {
        internal static readonly List<(Rect rect, string text)> s_drawn = new List<(Rect rect, string text)>();

        /// <summary>What this frame drew: labels with their text, textures with none.</summary>
        public static IReadOnlyList<(Rect rect, string text)> Drawn => s_drawn;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            s_drawn.Add((position, text));
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            s_drawn.Add((position, null));
        }
    }
}
