// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: objects, game objects,
// components and the built-in components the plugins use, with only the members they call. Nothing
// is rendered, played or simulated; PlayerLoop.cs drives the lifecycle messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _instanceId = ++_nextInstanceId;
        private string _name = "";
        internal bool Destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _instanceId;

        /// <summary>As in the engine, the object goes at the end of the frame, or once the delay has passed.</summary>
        public static void Destroy(Object obj, float t = 0f) => PlayerLoop.ScheduleDestroy(obj, t);

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        /// <summary>
        /// Every live Object of the type is listed, assets such as AudioClip and Material included;
        /// Unity's FindObjectsOfType leaves out assets and inactive objects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) => Live.Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (ReferenceEquals(b, null) && !Alive(a)) || (ReferenceEquals(a, null) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _instanceId;
    }

    public enum PrimitiveType { Sphere, Capsule }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }

        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => !g.Destroyed && g.name == name);

        /// <summary>Gives a unit-sized object with a Collider and a Renderer.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity adds a MeshFilter and a collider of the primitive's own shape, such as a
            // SphereCollider; here a plain Collider, a box the size of the scale, is used instead.
            go.AddComponent<Collider>();
            go.AddComponent<Renderer>();
            return go;
        }

        /// <summary>Calls the new component's Awake, as the engine does.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            Components.Add(component);
            // Only Awake is sent here, and toggling enabled sends nothing; Unity also sends
            // OnEnable.
            if (component is MonoBehaviour behaviour) PlayerLoop.Send(behaviour, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren<T>().ToArray();

        private IEnumerable<T> ComponentsInChildren<T>() =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.ComponentsInChildren<T>()));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // Parent scale is left out here; Unity scales localPosition by it before rotating.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 oldPosition = position;
            Quaternion oldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = oldPosition;
            rotation = oldRotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }

    public class Camera : Behaviour { }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>A box the size of its transform's scale, centred on its position.</summary>
    public class Collider : Component
    {
        public Bounds bounds => new Bounds(transform.position, transform.localScale);
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader; Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
        public Color color { get; set; } = Color.white;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class AudioClip : Object
    {
        public float length { get; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
        /// <summary>Nothing is heard here: the source keeps the clip it was last asked to play.</summary>
        public AudioClip clip { get; set; }
        /// <summary>
        /// Unity's PlayOneShot leaves clip unchanged; here it sets it.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => this.clip = clip;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type);
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>Casts against every collider's box and reports the nearest hit within reach.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool hit = false;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                // A ray that starts inside a box hits it at distance 0; Unity's Raycast does not
                // report a collider that contains the origin.
                if (collider.bounds.IntersectRay(origin, dir, out float distance) && distance <= best)
                {
                    best = distance;
                    hit = true;
                }
            }
            if (hit) hitInfo.point = origin + dir * best;
            return hit;
        }
    }
}
