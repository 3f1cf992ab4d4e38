// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI), which can't be had here: a plain
// object, component and transform model with only the members the plug-in calls. As the engine
// does, AddComponent on a live, active object wakes the new component at once, a prefab loaded from
// a bundle is an asset and never wakes, and Instantiate copies a hierarchy with its public fields,
// points references inside it at the copies and wakes the copy. The world has no colliders
// (Raycast finds nothing) and its navmesh covers all the ground (SamplePosition gives the point
// back). Added for the host: MonoBehaviour.RunFrame runs one frame, Animator.TriggerCount counts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class Object
    {
        internal bool destroyed;

        public HideFlags hideFlags;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// Cloning a component makes a bare new instance with no GameObject here, whereas Unity
        /// clones the component's whole GameObject and returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = original is GameObject prefab ? prefab.CloneTree(map) : (Object)Activator.CreateInstance(original.GetType());
            map[original] = copy;
            foreach (var pair in map.Where(pair => pair.Key is not GameObject))
            {
                foreach (var field in pair.Key.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Only public fields are copied, and a List field ends up shared with the
                    // original; Unity copies serialized fields, private [SerializeField] ones too,
                    // and gives the clone its own lists with the references inside remapped.
                    field.SetValue(pair.Value, Mapped(field.GetValue(pair.Key), map));
                }
            }

            copy.name = original.name + "(Clone)";
            (copy as GameObject)?.Wake();
            return (T)copy;
        }

        private static object Mapped(object value, Dictionary<Object, Object> map)
        {
            if (value is Object[] array)
            {
                return array.Select(item => Mapped(item, map)).ToArray().CastTo(array.GetType().GetElementType());
            }

            return value is Object o && map.TryGetValue(o, out var copy) ? copy : value;
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static void Destroy(Object obj)
        {
            // The object tests false at once here and OnDestroy never runs; Unity calls OnDestroy
            // and finishes destruction after the current update loop, and destroying a component
            // there also detaches it from its GameObject.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                foreach (var component in gameObject.transform.GetComponentsInChildren<Component>(true))
                {
                    component.destroyed = component.gameObject.destroyed = true;
                    MonoBehaviour.Live.Remove(component as MonoBehaviour);
                }
            }
        }

        /// <summary>
        /// Only behaviours that have woken are found, even on objects deactivated since, and never
        /// Transforms or other plain components; Unity finds every loaded object of the type but by
        /// default skips inactive GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => MonoBehaviour.Live.OfType<T>().ToArray();
    }

    internal static class ArrayExtensions
    {
        public static Array CastTo(this object[] items, Type elementType)
        {
            var array = Array.CreateInstance(elementType, items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake is not called here, while Unity calls a ScriptableObject's Awake as CreateInstance
        /// makes it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        internal bool isAsset;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach(type);
            Wake();
            return component;
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            map[transform] = copy.transform;
            foreach (var component in components.Skip(1))
            {
                map[component] = copy.Attach(component.GetType());
            }

            foreach (var child in transform.children)
            {
                child.gameObject.CloneTree(map).transform.parent = copy.transform;
            }

            return copy;
        }

        // Awakes what has not woken yet, in hierarchy order, where the object is live and active.
        internal void Wake()
        {
            if (isAsset || !activeInHierarchy)
            {
                return;
            }

            // Only Awake runs on waking; OnEnable and Start, which Unity calls after Awake and
            // before the first Update, are never called in this stub.
            foreach (var behaviour in transform.GetComponentsInChildren<MonoBehaviour>().Where(behaviour => !behaviour.woken))
            {
                behaviour.woken = true;
                MonoBehaviour.Live.Add(behaviour);
                behaviour.Call("Awake");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk()
            .Where(t => includeInactive || t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        /// <summary>
        /// Inactive objects are searched too here, whereas Unity's GetComponentInParent skips
        /// components on inactive GameObjects unless asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent)
            {
                if (current.GetComponent<T>() is { } found)
                {
                    return found;
                }
            }

            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        private Transform parentTransform;

        public Vector3 localPosition;

        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            // Reparenting keeps localPosition and localRotation, so the world position moves with
            // the new parent; Unity's parent setter keeps the world position and rotation instead.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform parent)
        {
            for (var current = this; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }

        internal IEnumerable<Transform> Walk() => children.SelectMany(child => child.Walk()).Prepend(this);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();

        internal bool woken;

        internal void Call(string method) => GetType()
            .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        // The host's frame: Update, then LateUpdate, on every woken, active and enabled behaviour.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            foreach (var method in new[] { "Update", "LateUpdate" })
            {
                foreach (var behaviour in Live.ToArray().Where(behaviour => behaviour && behaviour.isActiveAndEnabled))
                {
                    behaviour.Call(method);
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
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

        public static Vector3 zero => default;

        public static Vector3 up => new(0f, 1f, 0f);

        public static Vector3 down => new(0f, -1f, 0f);

        public static Vector3 forward => new(0f, 0f, 1f);

        public float sqrMagnitude => Dot(this, this);

        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);

        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var distance = Distance(current, target);
            return distance <= maxDistanceDelta ? target : current + (target - current) / distance * maxDistanceDelta;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        private System.Numerics.Quaternion value;

        private Quaternion(System.Numerics.Quaternion value)
        {
            this.value = value;
        }

        public static Quaternion identity => new(System.Numerics.Quaternion.Identity);

        // Rotates z degrees about z, then x about x, then y about y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) => new(System.Numerics.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        // The stand-in world is upright: upwards is taken as Vector3.up.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var direction = forward.normalized;
            return Euler(-MathF.Asin(direction.y) * Mathf.Rad2Deg, MathF.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0f);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(System.Numerics.Quaternion.Slerp(a.value, b.value, Mathf.Clamp01(t)));

        public static Quaternion Inverse(Quaternion rotation) => new(System.Numerics.Quaternion.Inverse(rotation.value));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.value * b.value);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            var rotated = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(point.x, point.y, point.z), rotation.value);
            return new Vector3(rotated.X, rotated.Y, rotated.Z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;

        public const float Rad2Deg = 180f / MathF.PI;

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Abs(float f) => Math.Abs(f);

        public static float Sin(float f) => MathF.Sin(f);

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 point;
                do
                {
                    point = new Vector3(Source.NextSingle() * 2f - 1f, Source.NextSingle() * 2f - 1f, Source.NextSingle() * 2f - 1f);
                }
                while (point.sqrMagnitude > 1f);
                return point;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;

        public Transform transform;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    // The stand-in world has one layer, Default (bit 0).
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static int GetMask(params string[] layerNames) => layerNames.Contains("Default") ? 1 : 0;
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;

        public AnimatorControllerParameterType type;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new();

        private readonly List<(string name, int frame)> triggers = new();

        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();

        public bool keepAnimatorStateOnDisable;

        public bool applyRootMotion;

        public float speed = 1f;

        /// <summary>
        /// Any name is stored, listed in parameters or not; Unity ignores a parameter that does not
        /// exist and logs a warning, and GetBool then gives false.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) => bools.GetValueOrDefault(name);

        // A trigger set again in the frame it was set is still one trigger, as the engine has it.
        public void SetTrigger(string name)
        {
            // A trigger set again in a later frame counts again, and none is ever consumed; in
            // Unity a trigger stays set until a transition uses it, and setting it meanwhile
            // changes nothing.
            if (!triggers.Contains((name, Time.frameCount)))
            {
                triggers.Add((name, Time.frameCount));
            }
        }

        public int TriggerCount(string name) => triggers.Count(trigger => trigger.name == name);
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;

        public bool isPlaying;

        /// <summary>
        /// Nothing plays and isPlaying never goes back to false, while Unity clears it once the
        /// clip has finished.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    public class Renderer : Component
    {
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    // Reads the plain-text placeholder of a bundle: its first line names the format; then one asset
    // ("Type: name"), object ("GameObject: name", two spaces of indent a level) or component
    // ("Type field=value; field=value", under its object) a line; '#' starts a comment line.
    public sealed class AssetBundle : Object
    {
        public const string Header = "AssetBundle placeholder";

        private readonly List<Object> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws here; Unity's LoadFromFile returns null and logs an error.
            var lines = File.ReadAllLines(path);
            if (lines.FirstOrDefault()?.StartsWith(Header) != true)
            {
                return null;
            }

            var bundle = new AssetBundle();
            var objects = new List<GameObject>();
            foreach (var line in lines.Skip(1).Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#')))
            {
                var depth = (line.Length - line.TrimStart().Length) / 2;
                var words = line.Trim().Split(": ", 2);
                if (words.Length == 1)
                {
                    words = words[0].Split(' ', 2);
                    var type = FindType(words[0]);
                    var component = objects[depth - 1].components.FirstOrDefault(type.IsInstanceOfType) ?? objects[depth - 1].AddComponent(type);
                    foreach (var setting in words.Skip(1).SelectMany(settings => settings.Split("; ")).Select(setting => setting.Split('=', 2)))
                    {
                        var field = component.GetType().GetField(setting[0]);
                        field.SetValue(component, bundle.Parse(field.FieldType, setting[1]));
                    }
                }
                else if (words[0] == nameof(GameObject))
                {
                    var gameObject = new GameObject(words[1]) { isAsset = true };
                    objects.RemoveRange(depth, objects.Count - depth);
                    objects.Add(gameObject);
                    if (depth == 0)
                    {
                        bundle.assets.Add(gameObject);
                    }
                    else
                    {
                        gameObject.transform.parent = objects[depth - 1].transform;
                    }
                }
                else
                {
                    var asset = (Object)Activator.CreateInstance(FindType(words[0]));
                    asset.name = words[1];
                    bundle.assets.Add(asset);
                }
            }

            return bundle;
        }

        private static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly == typeof(Object).Assembly || assembly.GetReferencedAssemblies().Any(reference => reference.Name == typeof(Object).Assembly.GetName().Name))
            .SelectMany(assembly => assembly.GetTypes())
            .First(type => type.Name == name && typeof(Object).IsAssignableFrom(type));

        private object Parse(Type type, string text)
        {
            if (type == typeof(Vector3))
            {
                var xyz = text.Split(',').Select(number => float.Parse(number, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(xyz[0], xyz[1], xyz[2]);
            }

            if (type.IsArray)
            {
                return text.Split(',').Select(item => Parse(type.GetElementType(), item)).ToArray().CastTo(type.GetElementType());
            }

            if (type == typeof(AnimatorControllerParameter))
            {
                var parts = text.Split(':');
                return new AnimatorControllerParameter { name = parts[0], type = Enum.Parse<AnimatorControllerParameterType>(parts[1]) };
            }

            return typeof(Object).IsAssignableFrom(type) ? assets.First(asset => asset.name == text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        /// <summary>
        /// Gives the names as written in the placeholder; Unity gives each asset's path in lower
        /// case.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Select(asset => asset.name).ToArray();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }
}
