// Stand-in for the Unity engine (UnityEngine), which cannot run here: objects and components, a
// frame loop, input, sphere raycasts, textures, sprites, resources and JsonUtility, with only the
// members that EnemyReport, the example and the tests call. It is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is not null && !o.destroyed;
        // As in Unity, a destroyed object equals null.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// Only components are searched, and inactive objects are included. Unity's
        /// FindObjectsOfType also finds other object types, such as ScriptableObjects, and by
        /// default skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.objects.SelectMany(o => o.components).OfType<T>().Where(found => !found.destroyed).ToArray();

        public static void Destroy(Object o)
        {
            if (o is not null) EngineLoop.pendingDestroys.Add(o);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // Copies the object with its children and components; references inside the copy point at the copy.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            Dictionary<Object, Object> copies = new();
            // Every field is copied shallowly, private and unserialized ones too, so a list or
            // other non-Object reference is shared with the original. Unity copies serialized data
            // only. No Awake runs on the copies, where Unity calls it on the active ones.
            GameObject copy = source.CopyTree(copies);
            copy.name = source.name + "(Clone)";
            foreach (Object made in copies.Values.ToList())
                for (Type type = made.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(made);
                        if (value is Object target && copies.TryGetValue(target, out Object mapped)) field.SetValue(made, mapped);
                        else if (value is Object[] array && array.GetType().GetElementType() is Type element)
                        {
                            Array mapped_array = Array.CreateInstance(element, array.Length);
                            for (int i = 0; i < array.Length; i++) mapped_array.SetValue(array[i] is not null && copies.TryGetValue(array[i], out Object item) ? item : array[i], i);
                            field.SetValue(made, mapped_array);
                        }
                    }
            copy.transform.SetParent(parent, false);
            return original is GameObject ? copy as T : copies[original] as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        public bool activeSelf { get; private set; } = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            EngineLoop.objects.Add(this);
            foreach (Type type in components.Where(type => type != typeof(RectTransform))) AddComponent(type);
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            GameObject copy = (GameObject)Copy();
            copies[this] = copy;
            copy.components = new List<Component>();
            EngineLoop.objects.Add(copy);
            foreach (Component component in components.Where(component => !component.destroyed))
            {
                Component made = (Component)component.Copy();
                copies[component] = made;
                copy.Attach(made);
                if (made is Transform t)
                {
                    copy.transform = t;
                    t.children = new List<Transform>();
                    t.parentField = null;
                }
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.CopyTree(copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs, and the coroutines of a
        /// deactivated object are dropped at the next Step. Unity stops them at once.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs at once, even on an inactive object, and Start and OnEnable are never
            // called. Unity waits to call Awake until the object is active, and it calls both of
            // the others.
            if (component is MonoBehaviour behaviour) EngineLoop.Call(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            void Collect(GameObject o)
            {
                if (!includeInactive && !o.activeInHierarchy) return;
                found.AddRange(o.components.Where(c => !c.destroyed).OfType<T>());
                foreach (Transform child in o.transform.children) Collect(child.gameObject);
            }
            Collect(this);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string tag) => gameObject.tag == tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Transform parentField;
        internal List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        // The stand-in has no rotation: a transform looks along forward, with up as +Y.
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
        public Transform parent { get => parentField; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);

        public Vector3 position
        {
            // The world position is the sum of the local positions up the parent chain. Unlike
            // Unity, a parent's scale is not applied.
            get => parentField is null ? localPosition : parentField.position + localPosition;
            set => localPosition = parentField is null ? value : value - parentField.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentField?.children.Remove(this);
            parentField = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 30);
        /// <summary>
        /// Here this is the local position itself. In Unity it is measured from the anchors and the
        /// pivot.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int startFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        // As in Unity, the coroutine runs at once up to its first yield, then once a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new() { owner = this, routine = routine, startFrame = EngineLoop.frameCount };
            // Whatever the routine yields is ignored, and it resumes once every frame. A yielded
            // WaitForSeconds or nested routine does not wait here, as it would in Unity.
            if (EngineLoop.Advance(coroutine)) EngineLoop.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class CanvasGroup : Behaviour { }
    public class ScriptableObject : Object { }

    /// <summary>
    /// The stand-in's frame loop, which the host's part drives: time, Update, coroutines,
    /// LateUpdate, async continuations, then the pending Destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<Object> pendingDestroys = new();
        internal static readonly HashSet<KeyCode> keysDown = new();
        static readonly HashSet<KeyCode> keysPressed = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static readonly FrameContext context = new();
        public static int frameCount { get; private set; }

        /// <summary>Ends the world: destroys every object (DontSave ones too) and restarts time.</summary>
        public static void Reset()
        {
            foreach (GameObject o in objects.ToList()) DestroyNow(o);
            objects.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            keysDown.Clear();
            keysPressed.Clear();
            context.Clear();
            frameCount = 0;
            Time.time = Time.unscaledTime = Time.deltaTime = 0;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Unloads the scene: every root object but DontSave ones and assets is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (GameObject o in objects.Where(o => o.transform.parent is null && (o.hideFlags & HideFlags.DontSave) == 0).ToList()) DestroyNow(o);
        }

        /// <summary>Presses a key: Input.GetKeyDown sees it during the next frame only.</summary>
        public static void Press(KeyCode key) => keysPressed.Add(key);

        public static void Step(float delta_time = 1f / 60f)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            frameCount++;
            Time.deltaTime = delta_time;
            Time.time += delta_time;
            Time.unscaledTime += delta_time;
            keysDown.UnionWith(keysPressed);
            keysPressed.Clear();
            RunAll("Update");
            foreach (Coroutine coroutine in coroutines.ToList())
                if (coroutine.startFrame < frameCount && (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy || !Advance(coroutine))) coroutines.Remove(coroutine);
            RunAll("LateUpdate");
            context.Drain();
            keysDown.Clear();
            foreach (Object o in pendingDestroys.ToList()) DestroyNow(o);
            pendingDestroys.Clear();
        }

        public static void Run(float seconds)
        {
            for (int frame = 0; frame < Math.Round(seconds * 60); frame++) Step();
        }

        static void RunAll(string method)
        {
            foreach (GameObject o in objects.ToList())
                foreach (MonoBehaviour behaviour in o.components.OfType<MonoBehaviour>().ToList())
                    if (behaviour.isActiveAndEnabled) Call(behaviour, method);
        }

        internal static bool Advance(Coroutine coroutine)
        {
            try
            {
                return coroutine.routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        // Calls a message such as Update on a behaviour; an exception is logged and the loop goes on, as in Unity.
        internal static void Call(MonoBehaviour behaviour, string name)
        {
            Type type = behaviour.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject game_object)
            {
                foreach (Transform child in game_object.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component component in game_object.components.ToList()) DestroyNow(component);
                game_object.destroyed = true;
                game_object.transform.parentField?.children.Remove(game_object.transform);
                objects.Remove(game_object);
                return;
            }
            o.destroyed = true;
            if (o is Component c && o is not Transform) c.gameObject.components.Remove(c);
            if (o is MonoBehaviour behaviour) Call(behaviour, "OnDestroy");
        }

        // One thread, as Unity's: continuations posted during a frame run in that frame, on the loop's thread.
        sealed class FrameContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback callback, object state)> posted = new();
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (posted) posted.Enqueue((d, state));
            }
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            internal void Clear()
            {
                lock (posted) posted.Clear();
            }
            internal void Drain()
            {
                int count;
                lock (posted) count = posted.Count;
                for (; count > 0; count--)
                {
                    (SendOrPostCallback callback, object state) item;
                    lock (posted) item = posted.Dequeue();
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineLoop.keysDown.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine($"[Error  : Unity Log] {message}");
        /// <summary>
        /// Only the exception's type name and message are printed, without the stack trace that
        /// Unity logs.
        /// </summary>
        public static void LogException(Exception exception) => LogError($"{exception.GetType().Name}: {exception.Message}");
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Abs(int value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public float aspect = 16f / 9f;
    }

    /// <summary>The only collider of the stand-in: a sphere around its transform's position.</summary>
    public sealed class SphereCollider : Component
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Transform transform;
        public float distance;
    }

    public static class Physics
    {
        // The nearest sphere on the ray within max_distance; as in Unity, a sphere that holds the origin is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float max_distance, int layer_mask)
        {
            hit = default;
            Vector3 ray = direction.normalized;
            bool found = false;
            foreach (GameObject o in EngineLoop.objects.Where(o => o.activeInHierarchy && (layer_mask & (1 << o.layer)) != 0))
                foreach (SphereCollider sphere in o.components.OfType<SphereCollider>())
                {
                    Vector3 offset = origin - sphere.transform.position;
                    // The radius is used unscaled and centred on the transform. Unity scales a
                    // sphere collider by its transform's scale and offsets it by its center.
                    float c = Vector3.Dot(offset, offset) - sphere.radius * sphere.radius, b = Vector3.Dot(offset, ray), disc = b * b - c;
                    if (c <= 0 || disc < 0) continue;
                    float distance = -b - (float)Math.Sqrt(disc);
                    if (distance < 0 || distance > max_distance || (found && distance >= hit.distance)) continue;
                    hit = new RaycastHit { transform = sphere.transform, distance = distance };
                    found = true;
                }
            return found;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        /// <summary>
        /// The format and mip_chain arguments are ignored, and no pixels are held. filterMode
        /// starts as Point, where a new Unity texture starts as Bilinear.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mip_chain) { this.width = width; this.height = height; }

        // Reads the size from the PNG header (IHDR); the pixels are not needed here.
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is read. JPG data, which Unity's LoadImage also accepts, returns false
            // here.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixels_per_unit are ignored: the sprite keeps only its texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixels_per_unit) => new() { texture = texture, name = texture.name };
    }

    /// <summary>As JsonUtility: public fields only.</summary>
    public static class JsonUtility
    {
        sealed class PublicFields : DefaultContractResolver
        {
            /// <summary>
            /// Private fields marked SerializeField are skipped here, though Unity's JsonUtility
            /// writes and reads them. Newtonsoft's rules decide everything else.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type type) => type.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().ToList();
        }
        static readonly JsonSerializerSettings settings = new() { ContractResolver = new PublicFields() };
        public static string ToJson(object value) => JsonConvert.SerializeObject(value, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
    }

    /// <summary>Completes in the frame after it was made, as an asset load does.</summary>
    public class AsyncOperation
    {
        readonly int frame = EngineLoop.frameCount;
        public bool isDone => EngineLoop.frameCount > frame;
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        /// <summary>
        /// Before the load is done this gives null. In Unity, reading asset early waits for the
        /// load to finish and returns the asset.
        /// </summary>
        public Object asset => isDone ? loaded : null;
    }

    public class AssetBundleRequest : ResourceRequest { }

    public class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> assets = new();
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new() { loaded = assets.TryGetValue(name, out Object asset) ? asset as T : null };
    }

    public static class Resources
    {
        /// <summary>The host's part puts assets here by path.</summary>
        public static readonly Dictionary<string, Object> assets = new();
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new() { loaded = assets.TryGetValue(path, out Object asset) ? asset as T : null };
    }
}
