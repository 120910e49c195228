// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.UI): objects with
// Unity's null rule, GameObjects, components and their hierarchy, plain values, and a frame step that
// plays the player loop. Nothing is rendered and no layout is computed; the host sets screen, input and
// language values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = string.Empty;

        internal static bool Alive(Object obj) => obj is not null && !obj._destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object left, Object right)
        {
            bool leftAlive = Alive(left), rightAlive = Alive(right);
            return leftAlive && rightAlive ? ReferenceEquals(left, right) : leftAlive == rightAlive;
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => other is null ? !Alive(this) : other is Object obj && this == obj;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            // The object is destroyed at once, so it already reads as null on the next line, while
            // Unity's Destroy waits until the end of the current frame.
            if (Alive(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => _destroyed = true;

        /// <summary>First live component of type T on an active GameObject.</summary>
        public static T FindAnyObjectByType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Live.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent, and only on the first activation; OnEnable and OnDisable, which
        /// Unity sends on each change, are never sent here.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) SendAwake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component; the engine sends Awake at once when the object is active.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // Unity also sends OnEnable here and sends Start before the script's first Update, and
            // this stub sends neither.
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        private static void SendAwake(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.Components.OfType<MonoBehaviour>().ToArray()) behaviour.Awaken();
            foreach (Transform child in gameObject.transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf) SendAwake(child.gameObject);
            }
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (Component component in Components.ToArray()) Destroy(component);
            Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
            (T)GetComponentInChildren(typeof(T), includeInactive);

        /// <summary>Searches this object, then its children depth first.</summary>
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            Component found = gameObject.GetComponent(type);
            if (found is not null) return found;
            foreach (Transform child in transform.Children)
            {
                found = child.GetComponentInChildren(type, includeInactive);
                if (found is not null) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : Component => (T)GetComponentInParent(typeof(T));

        /// <summary>Searches this object, then its parents, among active objects.</summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform current = transform; current is not null; current = current.parent)
            {
                Component found = current.gameObject.activeInHierarchy ? current.gameObject.GetComponent(type) : null;
                if (found is not null) return found;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            // Parent positions are only added: rotation and the parents' localScale never enter
            // here, while Unity's world position applies both.
            get => parent is null ? _localPosition : parent.position + _localPosition;
            set => _localPosition = parent is null ? value : value - parent.position;
        }

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = Alive(newParent) ? newParent : null;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsLastSibling()
        {
            if (parent is null) return;
            parent.Children.Remove(this);
            parent.Children.Add(this);
        }

        /// <summary>True for this transform itself and for any transform below the given one.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current is not null; current = current.parent)
            {
                if (ReferenceEquals(current, ancestor)) return true;
            }
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// These are stored apart from the other values here, while in Unity offsetMin and
        /// offsetMax are derived from the anchors, pivot, anchoredPosition and sizeDelta, and
        /// setting them changes those.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => Alive(this) && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool _awake;

        internal void Awaken()
        {
            if (_awake) return;
            _awake = true;
            SendMessage("Awake");
        }

        /// <summary>Calls the script's own message method, public or private, if it has one; an exception is
        /// logged and the loop goes on, as in the engine.</summary>
        internal void SendMessage(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = GetType(); method is null && type is not null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.Error.WriteLine(exception.InnerException);
            }
        }

        internal override void DestroyNow()
        {
            if (_awake) SendMessage("OnDestroy");
            base.DestroyNow();
        }
    }

    /// <summary>The host's frame step: advances the clocks, then sends Update to every live, active and
    /// enabled script, as the engine's player loop does each frame.</summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            // Both clocks always advance together because this stub has no time scale, while in
            // Unity Time.time follows Time.timeScale.
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Only Update is sent: Start, FixedUpdate, LateUpdate and coroutines never run, and
            // the step is not kept as a deltaTime.
            MonoBehaviour[] behaviours = GameObject.Live.ToArray().SelectMany(g => g.Components).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.isActiveAndEnabled) behaviour.SendMessage("Update");
            }
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea { get; set; } = new Rect(0f, 0f, 1920f, 1080f);
    }

    /// <summary>
    /// The members have other numbers than Unity's KeyCode, so a key kept as a number rather than
    /// by name would not match Unity's.
    /// </summary>
    public enum KeyCode
    {
        None,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>The host presses a key: it reads as down during the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        internal static void EndFrame() => Pressed.Clear();
    }

    /// <summary>
    /// The members have other numbers than Unity's SystemLanguage, so only their names carry over.
    /// </summary>
    public enum SystemLanguage
    {
        English,
        Russian,
        Ukrainian
    }

    public static class Application
    {
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        /// <summary>
        /// The comparison here is exact, while Unity's Vector2 == counts vectors within a tiny
        /// distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => (x, y).GetHashCode();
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// The comparison here is exact, while Unity's Vector3 == counts vectors within a tiny
        /// distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;

        public bool Contains(Vector3 point)
        {
            Vector3 low = min, high = max;
            return point.x >= low.x && point.x <= high.x && point.y >= low.y && point.y <= high.y &&
                   point.z >= low.z && point.z <= high.z;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object other) => other is Rect r && this == r;
        public override int GetHashCode() => (x, y, width, height).GetHashCode();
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

        /// <summary>
        /// Colours must match exactly here, while Unity compares them approximately, as
        /// four-component vectors.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RRGGBB and #RRGGBBAA; any other text is refused.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Unity also accepts #RGB, #RGBA and a set of colour names such as red, and all of
            // these are refused here.
            if (htmlString is null || htmlString.Length != 7 && htmlString.Length != 9 || htmlString[0] != '#' ||
                !uint.TryParse(htmlString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
                return false;
            if (htmlString.Length == 7) value = value << 8 | 0xFF;
            color = new Color((value >> 24) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;

        /// <summary>Equal within a millionth of the larger magnitude, or within a tiny absolute margin near zero.</summary>
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-44f);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>One id per property name, handed out in the order names are first asked for.</summary>
        public static int PropertyToID(string name)
        {
            // Ids here are 1, 2, 3 and so on, in the order names are first asked for, while
            // Unity's ids come from the engine, so no code may depend on a particular number.
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        /// <summary>
        /// A shader is made for any name, while Unity's Shader.Find returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Holds named float and colour properties and keywords; HasProperty is true for what it holds.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<int, float> _floats;
        private readonly Dictionary<int, Color> _colors;
        private readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            name = shader.name;
            _floats = new Dictionary<int, float>();
            _colors = new Dictionary<int, Color>();
            _keywords = new HashSet<string>(StringComparer.Ordinal);
        }

        public Material(Material source)
        {
            name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _colors = new Dictionary<int, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords, StringComparer.Ordinal);
        }

        /// <summary>
        /// This is true only once a value was set for the id, while in Unity HasProperty follows
        /// the properties the material's shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(int nameId) => _floats.ContainsKey(nameId) || _colors.ContainsKey(nameId);
        public float GetFloat(int nameId) => _floats.TryGetValue(nameId, out float value) ? value : 0f;
        public void SetFloat(int nameId, float value) => _floats[nameId] = value;
        public Color GetColor(int nameId) => _colors.TryGetValue(nameId, out Color value) ? value : default;
        public void SetColor(int nameId, Color value) => _colors[nameId] = value;
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class Canvas : Behaviour
    {
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            // The transform moves at once, while Unity's Rigidbody.position moves the body and
            // updates the transform only after the next physics step.
            set => transform.position = value;
        }
    }

    /// <summary>World bounds are a value the host sets; no mesh exists.</summary>
    public sealed class MeshRenderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        /// <summary>The host's scene load: a single load unloads the active scene first; an additive one does not.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Unity finishes the load in a later frame and destroys the old scene's objects, while
            // here both events fire at once and every object stays live.
            if (mode == LoadSceneMode.Single) sceneUnloaded?.Invoke(_active);
            var scene = new Scene { name = sceneName };
            if (mode == LoadSceneMode.Single) _active = scene;
            sceneLoaded?.Invoke(scene, mode);
        }

        /// <summary>
        /// Unity's UnloadSceneAsync returns an AsyncOperation and unloads later, while here
        /// sceneUnloaded fires at once, nothing is returned and no object is destroyed.
        /// </summary>
        public static void UnloadSceneAsync(string sceneName) => sceneUnloaded?.Invoke(new Scene { name = sceneName });
    }
}

namespace UnityEngine.UI
{
    public sealed class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public sealed class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>No layout is computed here, so there is nothing to rebuild.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
