// Stand-in for the Unity engine (UnityEngine), with only the members the mod calls. The math is real,
// and so are ClosestPoint and OverlapSphere, but the engine runs no physics of its own: whoever plays
// the game's part sets positions and velocities and advances Time. Positions are world positions.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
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

        public static Vector3 zero => new Vector3(0.0f, 0.0f, 0.0f);
        public static Vector3 up => new Vector3(0.0f, 1.0f, 0.0f);
        public static Vector3 forward => new Vector3(0.0f, 0.0f, 1.0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        /// <summary>
        /// As in Unity, a vector too short to normalize becomes zero.
        /// </summary>
        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);

        /// <summary>
        /// Rotates the vector: v + 2w(u × v) + 2u × (u × v), where u is the vector part.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2.0f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static float Clamp01(float value) => Clamp(value, 0.0f, 1.0f);
    }

    public static class Random
    {
        private static System.Random source = new System.Random();

        /// <summary>
        /// Makes the following draws repeatable.
        /// </summary>
        public static void InitState(int seed)
        {
            source = new System.Random(seed);
        }

        /// <summary>
        /// Draws fall in [0, 1), so 1 never comes up and Range never returns max itself; Unity's
        /// value and float Range include both ends.
        /// </summary>
        public static float value => (float)source.NextDouble();

        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1.0f, 1.0f), Range(-1.0f, 1.0f), Range(-1.0f, 1.0f));
                    if (v.sqrMagnitude <= 1.0f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    if (v.sqrMagnitude > 1e-4f) return v.normalized;
                }
            }
        }
    }

    /// <summary>
    /// Set and advanced by whoever plays the game's part.
    /// </summary>
    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float time;
        public static float unscaledTime;
    }

    public enum ForceMode
    {
        VelocityChange = 2
    }

    public static class LayerMask
    {
        private static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static string LayerToName(int layer) => layer >= 0 && layer < layerNames.Length ? layerNames[layer] : "";
    }

    public class Object : Il2CppObjectBase
    {
        private float destroyTime = float.PositiveInfinity;

        public virtual string name { get; set; }

        public int GetInstanceID() => (int)Pointer;

        /// <summary>
        /// An object is gone once Time.time reaches the time Destroy gave it.
        /// </summary>
        internal virtual bool IsAlive => Time.time < destroyTime;

        /// <summary>
        /// As in Unity, an object that is gone compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || !a.IsAlive;
            bool bGone = b is null || !b.IsAlive;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => Pointer.GetHashCode();

        public static GameObject Instantiate(GameObject original) => original.Copy();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// With t of 0 the object compares equal to null at once; Unity destroys it only after the
        /// current frame's update, and until then it is still non-null.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj != null) obj.destroyTime = Time.time + t;
        }

        /// <summary>
        /// The stand-in loads no scenes, so every object already outlives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Only components are gathered, so FindObjectsOfType&lt;GameObject&gt;() comes back empty
        /// here, while Unity returns every active GameObject.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.Live())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.components)
                    if (component is T match) found.Add(match);
            }
            return found.ToArray();
        }

        internal Object CopyObject() => (Object)CopyWithNewPointer();
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            all.Add(this);
        }

        public Transform transform { get; }

        internal bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        internal override bool IsAlive => base.IsAlive && (transform.parent is null || transform.parent.gameObject.IsAlive);

        /// <summary>
        /// The live objects; those that are gone are dropped from the list on the way.
        /// </summary>
        internal static List<GameObject> Live()
        {
            all.RemoveAll(go => !go.IsAlive);
            return new List<GameObject>(all);
        }

        /// <summary>
        /// Only an exact name matches; Unity's Find also accepts a slash-separated path through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Live())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match) return match;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T match = t.gameObject.GetComponent<T>();
                if (match != null) return match;
            }
            return default;
        }

        /// <summary>
        /// This object and its children depth first, skipping inactive ones unless asked.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component component in go.components)
                if (component is T match) found.Add(match);
            foreach (Transform child in go.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        /// <summary>
        /// A copy of this object and its components, named as Unity names clones.
        /// </summary>
        internal GameObject Copy()
        {
            // Children are not copied and the clone has no parent, whereas Unity's Instantiate
            // clones the whole hierarchy under the original.
            GameObject copy = new GameObject(name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (Component component in components)
                if (!(component is Transform)) copy.Attach((Component)component.CopyObject());
            return copy;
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

        internal override bool IsAlive => base.IsAlive && gameObject.IsAlive;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Each transform keeps its own world position, so moving a parent leaves its children
        /// where they are; in Unity, children move and turn with their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get; private set; }

        public Transform root => parent is null ? this : parent.root;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// A direct child by name.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in children)
                if (child.name == childName) return child;
            return null;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t is not null; t = t.parent)
                if (ReferenceEquals(t, ancestor)) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// As in Unity, a body that stops falls asleep only after staying still for a moment.
        /// </summary>
        private const float SLEEP_DELAY = 0.1f;

        private Vector3 currentVelocity;
        private float lastMovingTime = float.NegativeInfinity;

        public bool isKinematic;

        public Vector3 velocity
        {
            get => currentVelocity;
            set
            {
                currentVelocity = value;
                if (value.sqrMagnitude > 0.0f) lastMovingTime = Time.time;
            }
        }

        /// <summary>
        /// This is always the transform's position, while Unity's centre of mass can sit away from
        /// it.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// The mode is ignored and the velocity changes at once, kinematic or not; Unity applies
        /// forces during its physics step and does not move kinematic bodies by force.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            velocity = velocity + force;
        }

        /// <summary>
        /// The stand-in's bodies do not spin, so every point moves with the body.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity;

        public bool IsSleeping() => currentVelocity.sqrMagnitude == 0.0f && Time.time - lastMovingTime >= SLEEP_DELAY;

        public void WakeUp()
        {
            lastMovingTime = Time.time;
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            return offset.magnitude <= radius ? position : transform.position + offset.normalized * radius;
        }
    }

    /// <summary>
    /// Axis-aligned around its transform's position.
    /// </summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1.0f, 1.0f, 1.0f);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3(
                Mathf.Clamp(position.x, c.x - size.x * 0.5f, c.x + size.x * 0.5f),
                Mathf.Clamp(position.y, c.y - size.y * 0.5f, c.y + size.y * 0.5f),
                Mathf.Clamp(position.z, c.z - size.z * 0.5f, c.z + size.z * 0.5f));
        }
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            List<Collider> hits = new List<Collider>();
            foreach (Collider col in Object.FindObjectsOfType<Collider>())
                if ((col.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) hits.Add(col);
            return hits.ToArray();
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first active camera found is returned; Unity's main is the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = Object.FindObjectsOfType<Camera>();
                return cameras.Length > 0 ? cameras[0] : null;
            }
        }
    }

    /// <summary>
    /// Nothing is drawn here, so playing has nothing to show.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        public void Play()
        {
        }
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;

        public ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }
    }

    public sealed class Collision
    {
        private readonly ContactPoint[] contacts;

        public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.contacts = contacts;
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => contacts.Length;

        public ContactPoint GetContact(int index) => contacts[index];
    }
}
