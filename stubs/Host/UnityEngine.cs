// Stand-in for the Unity engine (UnityEngine): the object model, values, input, events and addressable assets that
// BulkBrew calls, with only what its jobs need. Nothing is drawn: a GameObject tree is plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        /// <summary>
        /// Unlike Unity, which names the clone after the original with "(Clone)" appended, this
        /// stub keeps the original's name unchanged.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var clone = original.Clone();
            clone.transform.SetParent(parent, false);
            return clone;
        }

        // Unity destroys at the end of the frame; the stand-in has no frames and destroys at once.
        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
        }

        // As in Unity, a destroyed object is false and equals null.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        private List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform) AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, whereas Unity would also call OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        // Unity calls a new component's Awake at once: that is how BepInEx starts a plug-in.
        public Component AddComponent(Type type)
        {
            // Unity also calls OnEnable right after Awake on an active object and Start before its
            // first update, but this stub calls neither.
            var component = (Component) Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return new T[0];
            }
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal GameObject Clone()
        {
            var clone = (GameObject) MemberwiseClone();
            clone.components = components.Select(component => component.CloneFor(clone)).ToList();
            clone.transform = clone.GetComponent<Transform>();
            clone.transform.parent = null;
            clone.transform.children = new List<Transform>();
            foreach (var child in transform.children)
            {
                child.gameObject.Clone().transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            transform.SetParent(null, false);
            foreach (var child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (var component in components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CloneFor(GameObject owner)
        {
            var clone = (Component) MemberwiseClone();
            clone.gameObject = owner;
            return clone;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; internal set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored here, whereas Unity, when it is true, recomputes the local
        /// position, rotation and scale so that the world ones stay put.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public int GetSiblingIndex() => parent != null ? parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(index, this);
        }

        // The stand-in's transforms are not rotated: only the scale applies.
        public Vector3 TransformVector(Vector3 vector) => new Vector3(vector.x * localScale.x, vector.y * localScale.y, vector.z * localScale.z);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public class Sprite : Object
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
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

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var length = (float) Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            var half = angle * (float) Math.PI / 360f;
            var s = (float) Math.Sin(half) / length;
            return new Quaternion { x = axis.x * s, y = axis.y * s, z = axis.z * s, w = (float) Math.Cos(half) };
        }

        // v + 2w(q × v) + 2q × (q × v)
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var tx = 2f * (q.y * v.z - q.z * v.y);
            var ty = 2f * (q.z * v.x - q.x * v.z);
            var tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => Byte(color.r) + Byte(color.g) + Byte(color.b);

        private static string Byte(float channel) => ((int) Math.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2");
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum KeyCode
    {
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306
    }

    public static class Input
    {
        // The keys the host holds down.
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction calls;

        public void AddListener(UnityAction call)
        {
            calls += call;
        }

        public void Invoke()
        {
            calls?.Invoke();
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public object RuntimeKey;

        /// <summary>
        /// Unity checks that the key is a valid asset GUID, but this stub accepts any key that is
        /// not null.
        /// </summary>
        public bool RuntimeKeyIsValid() => RuntimeKey != null;
    }

    public static class Addressables
    {
        // Assets the host registered under their keys.
        public static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        /// <summary>
        /// A key that was never registered throws KeyNotFoundException here at once, whereas
        /// Unity's Addressables report the failure through the handle instead.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object => new AsyncOperationHandle<T>((T) assets[key]);
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
