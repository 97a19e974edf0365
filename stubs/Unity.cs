/*
 * Stand-in for the Unity engine, its UI and TextMeshPro, so that the plug-in runs outside the
 * engine. It is not the engine: a plain model of the objects, hierarchy, messages, flat geometry
 * (no rotation or scale) and values that the plug-in, the example and the tests use.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Object
    {
        // Every live GameObject in creation order, which is also the order of siblings.
        internal static readonly List<GameObject> _scene = new List<GameObject>();

        public virtual string name { get; set; }

        // Fields of the copies that point into the original are pointed at their copies.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject clone = original.Copy(copies);
            foreach (Object copy in copies.Values)
            {
                for (System.Type type = copy.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                               BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(copy) is Object target && copies.TryGetValue(target, out Object mapped))
                            field.SetValue(copy, mapped);
                    }
                }
            }
            clone.name = original.name + "(Clone)";
            clone.transform.parent = parent;
            return clone;
        }

        /// <summary>
        /// Destroys at once and leaves references to the object unchanged, unlike Unity, which
        /// destroys at the end of the frame and then makes == null checks on the object true.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component && component.gameObject._components.Remove(component))
            {
                component.SendMessage("OnDestroy");
            }
            else if (obj is GameObject gameObject && _scene.Remove(gameObject))
            {
                foreach (Transform child in gameObject.transform)
                    Destroy(child.gameObject);
                foreach (Component each in gameObject._components)
                    each.SendMessage("OnDestroy");
            }
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            _scene.Where(g => findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g._components.OfType<T>()).FirstOrDefault();
    }

    /// <summary>
    /// The stand-in's own host loop, which the example and the tests drive.
    /// </summary>
    public static class Engine
    {
        // One frame that lasts the given seconds: Update on each component of every active object.
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (GameObject gameObject in Object._scene.ToList())
            {
                if (Object._scene.Contains(gameObject) && gameObject.activeInHierarchy)
                {
                    foreach (Component component in gameObject._components.ToList())
                        component.SendMessage("Update");
                }
            }
        }
    }

    public class GameObject : Object
    {
        // The first component is the transform.
        internal List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            _scene.Add(this);
            _components.Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            _components[0]._gameObject = this;
            foreach (System.Type type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, where Unity also sends OnEnable or OnDisable, and Awake on a first
        /// activation.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs here even on an inactive object, where Unity waits until the object first
        /// becomes active.
        /// </summary>
        private Component AddComponent(System.Type type)
        {
            Component component = (Component)System.Activator.CreateInstance(type);
            component._gameObject = this;
            _components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return new T[0];
            return _components.OfType<T>().Concat(transform.Cast<Transform>()
                .SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal GameObject Copy(Dictionary<Object, Object> copies)
        {
            GameObject copy = (GameObject)MemberwiseClone();
            copies[this] = copy;
            copy._components = _components.Select(c => c.Copy(copies)).ToList();
            _scene.Add(copy);
            foreach (Transform child in transform)
                child.gameObject.Copy(copies);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name
        {
            get => _gameObject.name;
            set => _gameObject.name = value;
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive objects are searched too, which Unity's GetComponentInParent skips unless told
        /// to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        // Calls the named message if the component's class has one, as the engine does.
        internal void SendMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, System.Type.EmptyTypes, null)?.Invoke(this, null);

        internal Component Copy(Dictionary<Object, Object> copies)
        {
            Component copy = (Component)MemberwiseClone();
            copies[this] = copy;
            return copy;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        public Transform parent;
        public Vector3 localPosition;

        internal Vector3 position => parent == null ? localPosition : parent.position + localPosition;

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == ancestor)
                    return true;
            }
            return false;
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        /// <summary>
        /// Children come in creation order, not in sibling order as in Unity, where a newly
        /// parented transform goes last.
        /// </summary>
        public IEnumerator GetEnumerator() =>
            Object._scene.Select(g => g.transform).Where(t => t.parent == this).ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        // Bottom-left, top-left, top-right and bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = position + new Vector3(r.x, r.y, 0f);
            corners[1] = position + new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = position + new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = position + new Vector3(r.x + r.width, r.y, 0f);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;

        // Layout is never deferred here, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        // An overlay canvas's world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, read-only in Unity.
        /// </summary>
        public static int width { get; set; } = 1920;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        /// <summary>
        /// A fixed tolerance, where Unity's tolerance grows with the larger of the two magnitudes.
        /// </summary>
        public static bool Approximately(float a, float b) => System.Math.Abs(a - b) < 1e-6f;
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * _random.Next(int.MaxValue) / (float)(int.MaxValue - 1);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);

        public Vector2 size => new Vector2(width, height);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction _listeners;

        public void AddListener(UnityAction call) => _listeners += call;
        public void Invoke() => _listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _listeners;

        public void AddListener(UnityAction<T0> call) => _listeners += call;
        public void Invoke(T0 arg0) => _listeners?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable = true;
    }

    public class Slider : Behaviour
    {
        private float _value;

        public float minValue;
        public float maxValue = 1f;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        // Kept between the bounds, and raised only when it changes.
        public float value
        {
            get => _value;
            set
            {
                float kept = System.Math.Clamp(value, minValue, maxValue);
                if (kept == _value)
                    return;
                _value = kept;
                onValueChanged.Invoke(kept);
            }
        }
    }

    public class Image : Behaviour { }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text;
    }
}
