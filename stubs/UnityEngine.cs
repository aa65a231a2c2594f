// Stand-in for Unity's engine, with UnityEngine.UI, UnityEngine.InputSystem and Unity.Collections:
// a plain object model (objects, components, transforms), the host side's frame step that drives
// Start, Update and coroutines, and the few asset, audio and animator types the plug-in touches.
// Nothing is drawn or heard: images, textures and sounds only keep their data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = DontSaveInEditor | DontSaveInBuild | DontUnloadUnusedAsset,
        HideAndDontSave = HideInHierarchy | DontSave | NotEditable,
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // The object is destroyed at once here, its children and components with it; Unity
            // delays the actual destruction until after the current Update loop.
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsByType<T>(FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>The live components of type T on active objects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored and results come in object creation order; Unity sorts by
            // instance ID when asked for InstanceID.
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components)
                        if (c is T t && c != null) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Makes the component and runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // Awake runs at once even on an inactive object here; Unity runs Awake on AddComponent
            // only when the object is active, and otherwise when it first becomes active.
            Messages.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (c is T t && c != null) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            foreach (Component c in t.gameObject.Components)
                if (c is T item && c != null) found.Add(item);
            for (int i = 0; i < t.childCount; i++)
                Collect(t.GetChild(i), includeInactive, found);
        }

        internal override void OnDestroyed()
        {
            Live.Remove(this);
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            transform.SetParent(null, false);
            foreach (Component c in Components.ToArray())
                Destroy(c);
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
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal Coroutine(IEnumerator routine) => Routine = routine;
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal bool Started;

        /// <summary>Runs the routine to its first yield now, then a step each frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            // The coroutine starts even on an inactive object here; Unity refuses with an error
            // when the game object is inactive.
            if (routine.MoveNext()) Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Remove(routine);
    }

    /// <summary>Finds and calls the engine's messages (Awake, Start, Update) by name.</summary>
    internal static class Messages
    {
        public static void Send(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    /// <summary>The host side: plays the engine's frame loop for the objects made so far.</summary>
    public static class EngineLoop
    {
        /// <summary>One frame: time moves on, each live active MonoBehaviour gets Start once and
        /// Update, coroutines take a step, and the frame's key presses end.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                if (!b.Started)
                {
                    b.Started = true;
                    Messages.Send(b, "Start");
                }
                Messages.Send(b, "Update");
            }
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                foreach (Coroutine c in b.Coroutines.ToArray())
                    if (b != null && b.Coroutines.Contains(c) && !c.Routine.MoveNext())
                        b.Coroutines.Remove(c);
            InputSystem.Keyboard.current.spaceKey.EndFrame();
        }

        /// <summary>Frames of the given length until the seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds - deltaTime * 0.5f; t += deltaTime)
                Step(deltaTime);
        }

        /// <summary>A scene change: every object not marked DontSave is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.Live.ToArray())
                if ((go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    Object.Destroy(go);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        /// <summary>
        /// This is a plain stored value that neither follows the parent nor changes on SetParent;
        /// in Unity, position is the world position and moves with the parent.
        /// </summary>
        public Vector3 position { get; set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// This finds only direct children, by exact name; Unity's Transform.Find also takes paths
        /// of names separated by '/'.
        /// </summary>
        public Transform Find(string childName) => children.Find(c => c.name == childName);
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);

        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static bool Approximately(float a, float b)
            => Math.Abs(a - b) <= 1e-5f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Object
    {
        private static Texture2D white;
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    white.SetPixels32(Array.ConvertAll(white.pixels, _ => new Color32(255, 255, 255, 255)));
                }
                return white;
            }
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Wrong number of pixels.");
            pixels = (Color32[])colors.Clone();
        }

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Pivot, pixels per unit, extrude and mesh type are dropped here; Unity's Sprite keeps its
        /// pivot and pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, border = border };
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public class AudioSource : Component
    {
        /// <summary>Each sound played, with its volume.</summary>
        public readonly List<(AudioClip Clip, float Volume)> Played = new List<(AudioClip, float)>();

        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale) => Played.Add((clip, volumeScale));
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    /// <summary>Bools and triggers by name, and the states of layer 0 with the one it is in.</summary>
    public class Animator : Component
    {
        private readonly Dictionary<string, bool> values = new Dictionary<string, bool>();

        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public List<string> States { get; } = new List<string>();
        public int CurrentState { get; private set; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        /// <summary>
        /// Any name is stored here, whether or not parameters declares it, and a trigger stays set
        /// until ResetTrigger; Unity's Animator warns on a parameter that does not exist and clears
        /// a trigger once a transition uses it.
        /// </summary>
        public void SetBool(string name, bool value) => values[name] = value;
        public bool GetBool(string name) => values.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => values[name] = true;
        public void ResetTrigger(string name) => values[name] = false;

        public bool HasState(int layerIndex, int stateID)
            => layerIndex == 0 && States.Exists(s => StringToHash(s) == stateID);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
        {
            // The state changes at once and the duration is ignored; Unity's Animator blends into
            // the state over the given seconds, starting on its next update.
            if (HasState(0, stateHashName)) CurrentState = stateHashName;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }

        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get; set; } = 1f;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl spaceKey { get; } = new KeyControl();
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; private set; }

        /// <summary>The host side: the key goes down in this frame.</summary>
        public void Press() => wasPressedThisFrame = true;

        internal void EndFrame() => wasPressedThisFrame = false;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
