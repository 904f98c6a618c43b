// Stand-in for the Unity engine (UnityEngine): a plain in-memory scene with the members that LocaterFix,
// its example and tests call. Destroyed objects compare equal to null, as in Unity; Destroy acts at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        // A null reference equals any destroyed object; two live references compare by identity.
        public static bool operator ==(Object a, Object b) => a is null ? !b : b is null ? !a : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed() => destroyed = true;

        public static T[] FindObjectsOfType<T>() where T : Object => SceneComponents().OfType<T>().ToArray();

        internal static IEnumerable<Component> SceneComponents() => GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList();

        // Enabled components of T on active objects, as RoR2's instance trackers list them.
        internal static List<T> LiveInstances<T>() => SceneComponents().Where(c => c is not Behaviour b || b.enabled).OfType<T>().ToList();

        // Unity calls a message method declared on the object's class or any base class, whatever its access.
        internal void SendMessage(string method)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once even on an inactive object, and OnEnable and Start are never
            // called. Unity waits for activation and then calls both.
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive objects are searched too, whereas Unity's default call skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>
        /// Inactive children are searched too, whereas Unity's default call skips them.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.children.Count; i++)
            {
                found = transform.children[i].gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in components.ToList())
            {
                Destroy(component);
            }
            transform.SetParent(null);
            scene.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void OnDestroyed()
        {
            SendMessage("OnDestroy");
            gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Kept per object, so moving a parent does not move its children, whereas in Unity a child
        /// follows its parent.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>
        /// Only the first step runs, and stored routines are never resumed, whereas Unity advances
        /// each one every frame. Unlike Unity, nothing is returned.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            routine.MoveNext();
            coroutines.Add(routine);
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;
    }

    public sealed class Texture2D : Object
    {
        private readonly int width, height;
        private bool readable = true;

        /// <summary>
        /// The format and mipChain arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels(Color[] colors) => CheckWrite(colors.Length);

        public void SetPixels32(Color32[] colors) => CheckWrite(colors.Length);

        // Pixels go to the renderer, which is not part of this stand-in; a write is checked as Unity checks it.
        private void CheckWrite(int count)
        {
            if (!readable || count != width * height)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable or the pixel count does not match.");
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => readable = !makeNoLongerReadable;
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// All arguments are ignored here and the sprite keeps no texture, whereas Unity's sprite
        /// draws from the given texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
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

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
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

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        // Targets of the listeners saved with the scene (set up in the editor in Unity).
        public readonly List<Object> persistentTargets = new List<Object>();

        public int GetPersistentEventCount() => persistentTargets.Count;

        public Object GetPersistentTarget(int index) => persistentTargets[index];
    }
}

namespace UnityEngine.UI
{
    // ExtendedMarkerSupport imports this namespace; no member of it is called.
    public class Graphic : Behaviour
    {
    }
}

namespace TMPro
{
    // Stand-in for TextMeshPro's world-space text.
    public class TextMeshPro : UnityEngine.Component
    {
        public string text;
        public UnityEngine.Color color;
    }
}
