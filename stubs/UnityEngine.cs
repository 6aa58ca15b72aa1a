// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement); not Unity itself. A plain
// object model with just the members the plug-in calls: hierarchy, scenes, copies, messages, frames,
// coroutines and a text "bundle" of boxes. Rotation is always identity, so transforms are position and
// scale only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// The scene an object lives in. Objects made at run time are in a valid scene; models loaded
    /// from a bundle are not.
    /// </summary>
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid()
        {
            return valid;
        }
    }
}

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// <summary>
    /// Base of every engine object. Keeps the list of live objects and compares a destroyed object
    /// equal to null, as Unity does.
    /// </summary>
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        internal static IEnumerable<Object> Live
        {
            get { return live; }
        }

        internal bool IsDestroyed
        {
            get { return destroyed; }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // A component original is field-copied on its own here and keeps its old gameObject,
            // unlike Unity, which copies the component's whole GameObject and returns the matching
            // component of the copy.
            if (original is GameObject gameObject)
                return GameObject.Copy(gameObject, null) as T;

            // A ScriptableObject, Mesh or Material copy is a field copy.
            T copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            live.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only GameObject originals work in this stub, since any other Object reaches Copy as
            // null, whereas Unity also accepts components here.
            GameObject copy = GameObject.Copy(original as GameObject, parent, worldPositionStays);
            return copy as T;
        }

        /// <summary>
        /// Destroys at once; Unity waits for the end of the frame, which nothing here depends on.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;

            // A Transform passed on its own is removed like any other component, unlike Unity,
            // which refuses to destroy a Transform and logs an error.
            if (obj is GameObject gameObject)
                gameObject.DestroyHierarchy();
            else if (obj is Component component)
                component.gameObject.RemoveComponent(component);

            obj.destroyed = true;
            live.Remove(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            Destroy(obj);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = !(a is null) && !a.destroyed;
            bool bAlive = !(b is null) && !b.destroyed;
            if (!aAlive || !bAlive)
                return aAlive == bAlive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A data asset such as an Item or a level. New ones are made with new.
    /// </summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>
    /// A node of the hierarchy holding components; its Transform comes with it.
    /// </summary>
    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        private bool inScene = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf
        {
            get { return active; }
        }

        internal bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public Scene scene
        {
            get
            {
                Transform root = transform;
                while (root.parent != null)
                    root = root.parent;
                return new Scene(root.gameObject.inScene);
            }
        }

        public void SetActive(bool value)
        {
            active = value;
            MonoBehaviour.Awaken(this);
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy && scene.IsValid())
                behaviour.Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        internal IEnumerable<Component> Components
        {
            get { return components; }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
                behaviour.Unload();
            components.Remove(component);
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform)
                Destroy(child.gameObject);

            foreach (Component component in components.ToArray())
                Destroy(component);

            transform.SetParent(null, false);
        }

        internal void LeaveScene()
        {
            inScene = false;
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;

            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform)
                child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Copies a whole hierarchy: children, components with their public fields, active flags,
        /// layer, tag and local transforms. References to objects inside the copied hierarchy point
        /// at their copies. The copy is in the scene and wakes if it is active.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent, bool worldPositionStays = true)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = CopyNode(original, copies);
            copy.name = original.name + "(Clone)";

            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (!(pair.Key is Component source) || source is Transform)
                    continue;

                // Only public instance fields are copied, and a non-engine reference such as a
                // list is shared with the original. Unity also copies fields marked
                // SerializeField, skips NonSerialized ones and deep-copies serializable lists and
                // classes.
                foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    field.SetValue(pair.Value, Remap(field.GetValue(source), copies));
            }

            copy.transform.SetParent(parent, worldPositionStays);
            MonoBehaviour.Awaken(copy);
            return copy;
        }

        private static GameObject CopyNode(GameObject original, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(original.name);
            copy.hideFlags = original.hideFlags;
            copy.active = original.active;
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            copies[original] = copy;
            copies[original.transform] = copy.transform;

            foreach (Component component in original.components)
            {
                if (component is Transform)
                    continue;

                Component added = (Component)Activator.CreateInstance(component.GetType(), true);
                added.gameObject = copy;
                added.hideFlags = component.hideFlags;
                copy.components.Add(added);
                copies[component] = added;
            }

            foreach (Transform child in original.transform)
                CopyNode(child.gameObject, copies).transform.SetParent(copy.transform, false);

            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object obj && copies.TryGetValue(obj, out Object mapped))
                return mapped;

            // Arrays whose element type derives from Object are remapped, but a List of such
            // references keeps pointing at the originals, unlike Unity, which remaps references
            // held in lists as well.
            if (value is Object[] array)
            {
                Object[] remapped = (Object[])array.Clone();
                for (int i = 0; i < remapped.Length; i++)
                {
                    if (remapped[i] is Object element && copies.TryGetValue(element, out Object mappedElement))
                        remapped[i] = mappedElement;
                }
                return remapped;
            }

            return value;
        }
    }

    /// <summary>
    /// A part attached to a GameObject.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    /// <summary>
    /// Position, scale and place in the hierarchy; enumerating it gives its children.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; } = Vector3.zero;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                SetParent(value, true);
                MonoBehaviour.Awaken(gameObject);
            }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + Vector3.Scale(localScale, point);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            return Vector3.Divide(inParent - localPosition, localScale);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = parentTransform == null ? vector : parentTransform.InverseTransformVector(vector);
            return Vector3.Divide(inParent, localScale);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform node = this; node != null; node = node.parentTransform)
            {
                if (node == other)
                    return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        internal void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Vector3 worldScale = LossyScale();

            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                localScale = newParent == null ? worldScale : Vector3.Divide(worldScale, newParent.LossyScale());
            }
        }

        private Vector3 LossyScale()
        {
            return parentTransform == null ? localScale : Vector3.Scale(parentTransform.LossyScale(), localScale);
        }
    }

    /// <summary>
    /// A script. The engine sends it Awake, Start (run as a coroutine when it returns IEnumerator)
    /// and OnDestroy by name through reflection, and steps its coroutines frame by frame.
    /// </summary>
    public class MonoBehaviour : Component
    {
        private const double FrameStep = 0.02;
        private const BindingFlags MessageFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly List<MonoBehaviour> waitingForStart = new List<MonoBehaviour>();
        private static readonly List<Routine> routines = new List<Routine>();
        private static long frame;

        private bool awake;

        private static double Now
        {
            get { return frame * FrameStep; }
        }

        /// <summary>
        /// Returns nothing, unlike Unity's StartCoroutine, which returns a Coroutine handle that
        /// can be stopped or yielded.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Routine started = new Routine { Owner = this, Body = routine };
            if (started.Advance())
                routines.Add(started);
        }

        /// <summary>
        /// Not in Unity; the host's part: runs the engine's frames for the given number of seconds at
        /// a fixed step of 0.02 s, at least one frame. Each frame calls Start on scripts that have not
        /// started, then resumes the coroutines that are due.
        /// </summary>
        public static void RunFrames(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameStep - 1e-6));
            for (int i = 0; i < frames; i++)
            {
                frame++;

                foreach (MonoBehaviour behaviour in waitingForStart.ToArray())
                {
                    if (behaviour.IsDestroyed)
                    {
                        waitingForStart.Remove(behaviour);
                        continue;
                    }

                    if (!behaviour.gameObject.activeInHierarchy)
                        continue;

                    waitingForStart.Remove(behaviour);
                    if (behaviour.Send("Start") is IEnumerator routine)
                        behaviour.StartCoroutine(routine);
                }

                foreach (Routine routine in routines.ToArray())
                {
                    if (routine.Owner.IsDestroyed || !routine.Owner.gameObject.activeInHierarchy)
                        routines.Remove(routine);
                    else if (routine.Due() && !routine.Advance())
                        routines.Remove(routine);
                }
            }
        }

        /// <summary>
        /// Wakes every script in the hierarchy that is active, in a valid scene and not yet awake.
        /// </summary>
        internal static void Awaken(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy || !gameObject.scene.IsValid())
                return;

            foreach (Component component in gameObject.Components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.awake)
                    behaviour.Wake();
            }

            foreach (Transform child in gameObject.transform)
                Awaken(child.gameObject);
        }

        /// <summary>
        /// This stub sends only Awake, Start and OnDestroy, never OnEnable or OnDisable, which
        /// Unity sends when a script wakes, is activated or is deactivated.
        /// </summary>
        internal void Wake()
        {
            awake = true;
            Send("Awake");
            if (FindMessage("Start") != null)
                waitingForStart.Add(this);
        }

        internal void Unload()
        {
            if (awake && !IsDestroyed)
                Send("OnDestroy");
        }

        private MethodInfo FindMessage(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, MessageFlags, null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }

        private object Send(string message)
        {
            MethodInfo method = FindMessage(message);
            if (method == null)
                return null;

            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception thrown by a message and goes on with the frame.
                Debug.Log("Exception in " + GetType().Name + "." + message + ": " + ex.InnerException);
                return null;
            }
        }

        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            private long yieldedAt;
            private double wakeAt;

            public bool Due()
            {
                return frame > yieldedAt && Now >= wakeAt - 1e-6;
            }

            public bool Advance()
            {
                try
                {
                    if (!Body.MoveNext())
                        return false;
                }
                catch (Exception ex)
                {
                    Debug.Log("Exception in coroutine of " + Owner.GetType().Name + ": " + ex);
                    return false;
                }

                yieldedAt = frame;
                // Any yielded value other than WaitForSeconds, including a nested IEnumerator,
                // resumes on the next frame, unlike Unity, which runs a yielded IEnumerator as a
                // nested coroutine and waits for it to finish.
                wakeAt = Body.Current is WaitForSeconds wait ? Now + wait.Seconds : Now;
                return true;
            }
        }
    }

    /// <summary>
    /// Yielded by a coroutine to resume after the given time.
    /// </summary>
    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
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

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        internal static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        internal static Vector3 Min(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        internal static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    /// <summary>
    /// Only identity is ever set, and the transform math assumes it.
    /// </summary>
    public struct Quaternion
    {
        public static Quaternion identity
        {
            get { return new Quaternion(); }
        }
    }

    /// <summary>
    /// An axis-aligned box.
    /// </summary>
    public struct Bounds
    {
        private Vector3 boxCenter;
        private Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            boxCenter = center;
            extents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return boxCenter; }
        }

        public Vector3 size
        {
            get { return extents * 2f; }
        }

        public Vector3 min
        {
            get { return boxCenter - extents; }
        }

        public Vector3 max
        {
            get { return boxCenter + extents; }
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point);
            Vector3 high = Vector3.Max(max, point);
            boxCenter = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Max(params float[] values)
        {
            // LINQ's Max throws on an empty array, unlike Unity, which returns 0 when given no
            // values.
            return values.Max();
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Halves round to the even number, as in Unity.
        /// </summary>
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Material : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>
    /// Draws its object's MeshFilter mesh; bounds is that mesh's box in world space.
    /// </summary>
    public class Renderer : Component
    {
        public bool enabled = true;

        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    return new Bounds(transform.position, Vector3.zero);

                Bounds world = new Bounds(transform.TransformPoint(filter.sharedMesh.bounds.min), Vector3.zero);
                world.Encapsulate(transform.TransformPoint(filter.sharedMesh.bounds.max));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool isTrigger;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool useGravity = true;
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltInLayers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>
        /// Knows Unity's built-in layers only; any other name gives -1.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(BuiltInLayers, layerName);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, inactive ones and assets included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// The stand-in's own bundle: a text file, one model a line, "&lt;asset path&gt; &lt;x&gt; &lt;y&gt; &lt;z&gt;" in
    /// metres. Each model is a box of that size centred on its origin.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Vector3> models;

        private AssetBundle(Dictionary<string, Vector3> models)
        {
            this.models = models;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            Dictionary<string, Vector3> models = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                        continue;
                    if (parts.Length < 4)
                        return null;

                    int n = parts.Length;
                    models[string.Join(" ", parts, 0, n - 3)] = new Vector3(
                        float.Parse(parts[n - 3], CultureInfo.InvariantCulture),
                        float.Parse(parts[n - 2], CultureInfo.InvariantCulture),
                        float.Parse(parts[n - 1], CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                return null;
            }

            return new AssetBundle(models);
        }

        /// <summary>
        /// A new model outside any scene, named after the path's file name, with a MeshFilter and a
        /// MeshRenderer; null for an unknown path.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!models.TryGetValue(name, out Vector3 size))
                return null;

            // Each call builds a new model object, unlike Unity, which returns the same loaded
            // asset for repeated loads of a name. T does not choose the asset here, so a T other
            // than GameObject gives null.
            GameObject model = new GameObject(Path.GetFileNameWithoutExtension(name));
            model.LeaveScene();
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            model.AddComponent<MeshRenderer>();
            return model as T;
        }
    }
}
