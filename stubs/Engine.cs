/*
 * Stand-in for the game engine (its UnityEngine, UI, event system, scene management and TextMeshPro
 * parts), written for this project from what the plug-in and the other stand-ins call, and doing
 * that work in plain C#. EngineLoop is the engine's own part: the host runs one frame at a time,
 * says which keys are down and reads what GUI.Box drew in the last frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Every live object sits in one list that the frame loop, FindObjectOfType and scene loading
    /// all read, and an object counts as active only while each of its parents is. The host drives
    /// the list one frame at a time and fills the held-key set that Input.GetKey reads. Message
    /// methods such as Awake and Update are looked up by reflection, public or private, up to
    /// MonoBehaviour, and are cached per type and name. Remove removes children, components and the
    /// parent link before dropping the object from the list.
    /// </summary>
    public enum HideFlags { HideAndDontSave = 61 }

    /// <summary>In the engine's order, so the joystick buttons form one range.</summary>
    public enum KeyCode { None = 0, X = 120, JoystickButton0 = 330, JoystickButton8 = 338, Joystick8Button19 = 509 }

    public enum TextAnchor { MiddleCenter = 4 }

    public class Object
    {
        internal bool Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null) return (a ?? b) is null || (a ?? b).Destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>The first live component of type T on an object active in the hierarchy.</summary>
        public static T FindObjectOfType<T>() where T : Object =>
            EngineLoop.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = original.Copy();
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) => EngineLoop.PendingDestroy.Add(obj);

        public static void DestroyImmediate(Object obj) => obj.Remove();

        public static void DontDestroyOnLoad(Object target) =>
            ((target as GameObject) ?? ((Component)target).gameObject).Kept = true;

        internal virtual void Remove() => Destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Kept;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            EngineLoop.Objects.Add(this);
        }

        /// <summary>The first component; a RectTransform on UI objects.</summary>
        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only a flag changes here, and no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs the new component's Awake at once. A Transform replaces the object's own.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            if (component is Transform replacement)
            {
                transform.HandOver(replacement);
                Components[0] = replacement;
            }
            else
            {
                Components.Add(component);
            }
            // Awake is sent even when the object is inactive, and OnEnable is never sent, whereas
            // Unity holds back Awake on an inactive object until it is first activated.
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>This object's components and its descendants', depth first in sibling order.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (var child in transform.Children.ToList()) child.gameObject.Collect(found, includeInactive);
        }

        internal GameObject Copy()
        {
            // The copy keeps the original's name and its components get no Awake, whereas Unity's
            // Instantiate adds "(Clone)" to the name and wakes an active clone.
            var copy = new GameObject(name) { _active = _active, hideFlags = hideFlags };
            foreach (var component in Components) component.CopyTo(copy);
            foreach (var child in transform.Children) child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void Remove()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.Remove();
            foreach (var component in Components.Skip(1).ToList()) component.Remove();
            transform.SetParent(null, false);
            transform.Destroyed = true;
            EngineLoop.Objects.Remove(this);
            base.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal virtual Component CopyTo(GameObject target)
        {
            // This is a shallow copy, so reference fields still point at the original's objects,
            // where Unity remaps references inside the copied hierarchy.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = target;
            target.Components.Add(copy);
            return copy;
        }

        internal override void Remove()
        {
            if (Destroyed) return;
            gameObject.Components.Remove(this);
            base.Remove();
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal List<Transform> Children = new List<Transform>();

        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent => _parent;

        /// <summary>Positions are kept local only here, so worldPositionStays changes nothing.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this);
        }

        internal void HandOver(Transform next)
        {
            next._parent = _parent;
            next.Children = Children;
            foreach (var child in Children) child._parent = next;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = next;
        }

        internal override Component CopyTo(GameObject target)
        {
            var copy = (Transform)MemberwiseClone();
            copy.gameObject = target;
            copy._parent = null;
            copy.Children = new List<Transform>();
            target.Components[0] = copy;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Rect rect;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// There is no enabled flag, so a behaviour that is alive on an active object always counts
        /// as enabled, unlike Unity.
        /// </summary>
        public bool isActiveAndEnabled => !Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        /// <summary>Runs the routine to its first yield now; each yield resumes it next frame.</summary>
        public void StartCoroutine(IEnumerator routine) => EngineLoop.Run(this, routine);

        internal override Component CopyTo(GameObject target)
        {
            var copy = (MonoBehaviour)base.CopyTo(target);
            copy.Started = false;
            return copy;
        }

        internal override void Remove()
        {
            if (Destroyed) return;
            EngineLoop.Send(this, "OnDestroy");
            base.Remove();
        }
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

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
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

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Screen
    {
        /// <summary>
        /// The width is fixed here, unlike Unity, where it follows the real screen or window.
        /// </summary>
        public static int width => 1920;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => EngineLoop.KeysDown.Contains(key);
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();

        /// <summary>
        /// Values live in memory only and are lost when the process ends, unlike Unity, which saves
        /// them.
        /// </summary>
        public static void SetInt(string key, int value) => Ints[key] = value;
    }

    public static class Resources
    {
        /// <summary>Inactive objects too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            EngineLoop.Objects.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class Font
    {
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize = 12;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        /// <summary>A fixed-width estimate: each character half the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize * 0.5f, fontSize * 1.25f);
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Only the text is recorded: the position and style are ignored and nothing is drawn,
        /// unlike Unity.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => EngineLoop.Drawing.Add(text);
    }

    /// <summary>
    /// The engine's own part, driven by the host: objects, the frame loop, the keys held and the screen.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<string> Drawing = new List<string>();
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The keys and buttons the host holds down; Input.GetKey answers from it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>What GUI.Box drew during the last frame, in order.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = new string[0];

        /// <summary>
        /// One frame of the given length: Start once, Update, coroutines, OnGUI, then what Destroy marked.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            var waiting = Coroutines.ToList();
            var behaviours = Active();
            foreach (var behaviour in behaviours.Where(b => !b.Started && b.isActiveAndEnabled))
            {
                behaviour.Started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours.Where(b => b.Started && b.isActiveAndEnabled)) Send(behaviour, "Update");
            foreach (var coroutine in waiting.Where(Coroutines.Contains)) Resume(coroutine);

            Drawing.Clear();
            // OnGUI is sent once per frame here, while Unity can call it several times a frame,
            // once per GUI event.
            foreach (var behaviour in Active()) Send(behaviour, "OnGUI");
            Drawn = Drawing.ToArray();

            foreach (var obj in PendingDestroy.ToList()) obj.Remove();
            PendingDestroy.Clear();
        }

        private static List<MonoBehaviour> Active() =>
            Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();

        internal static void Run(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutines.Add((owner, routine));
            Resume((owner, routine));
        }

        /// <summary>A routine ends when it finishes, throws, or its behaviour is destroyed.</summary>
        private static void Resume((MonoBehaviour Owner, IEnumerator Routine) coroutine)
        {
            bool more;
            try
            {
                // A routine resumes next frame whatever it yields, so a WaitForSeconds would not
                // wait. Only destroying its owner ends it, while Unity also stops coroutines when
                // the owner's object is deactivated.
                more = coroutine.Owner != null && coroutine.Routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                more = false;
            }
            if (!more) Coroutines.Remove(coroutine);
        }

        /// <summary>Calls a behaviour's message method, private or public, if it has one; a throw is logged.</summary>
        internal static void Send(Component target, string message)
        {
            if (!(target is MonoBehaviour)) return;
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out var method)) Messages[key] = method = FindMessage(key.Item1, message);
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (; type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>Persistent calls (a target and a public method name, as an editor sets them), then runtime listeners.</summary>
    public class UnityEvent
    {
        private readonly List<(Object Target, string Method)> _persistent = new List<(Object, string)>();
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public int GetPersistentEventCount() => _persistent.Count;

        public string GetPersistentMethodName(int index) => _persistent[index].Method;

        internal void AddPersistentListener(Object target, string methodName) => _persistent.Add((target, methodName));

        /// <summary>A copied object keeps the persistent calls only, as in the engine.</summary>
        internal void CopyPersistentTo(UnityEvent copy) => copy._persistent.AddRange(_persistent);

        public void Invoke()
        {
            foreach (var (target, method) in _persistent.ToList())
            {
                if (target != null) target.GetType().GetMethod(method, Type.EmptyTypes)?.Invoke(target, null);
            }
            foreach (var listener in _listeners.ToList()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { Automatic, Explicit }

        public Mode mode;
        public Selectable selectOnLeft;
        public Selectable selectOnRight;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CopyTo(GameObject target)
        {
            var copy = (Button)base.CopyTo(target);
            copy.onClick = new ButtonClickedEvent();
            onClick.CopyPersistentTo(copy.onClick);
            return copy;
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Awake() => current = this;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys every object that DontDestroyOnLoad did not keep; the new scene is active.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // The swap happens at once, while Unity's LoadScene completes on the next frame.
            foreach (var root in EngineLoop.Objects.Where(g => g.transform.parent == null && !g.Kept).ToList()) root.Remove();
            _active = new Scene { name = sceneName };
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
