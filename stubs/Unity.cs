// Stand-in for Unity (UnityEngine, UnityEngine.Events, UnityEngine.UI): objects, components and
// the UI widgets that the plug-in's window strip uses. Nothing is drawn; a frame, a click or an
// edit happens when the host calls SendMessage or an event's Invoke.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Only a null reference gives false here, whereas Unity's operator also gives false for an
        /// object that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null);

        /// <summary>Copies the component's GameObject, with copies of its components, under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            GameObject source = original.gameObject;
            GameObject copy = new GameObject(source.name + "(Clone)", source.transform.GetType());
            foreach (Component c in source.components)
                if (!(c is Transform)) copy.Attach(c.Copy());
            // Unity clones the whole hierarchy under the original, but this stub copies only the
            // object's own components and no child transforms.
            copy.transform.SetParent(parent, false);
            return copy.GetComponent<T>();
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

        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; private set; }

        /// <summary>Creates the component and calls its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Only Awake is called here, while Unity also calls OnEnable and, before the next
            // frame, Start.
            Send(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return default(T);
        }

        /// <summary>Calls the method of that name, public or not, on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            // A method name that no component has is skipped silently in this stub, whereas Unity
            // by default logs an error that the message has no receiver.
            foreach (Component c in components.ToArray()) Send(c, methodName);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t) transform = t;
        }

        private static void Send(Component c, string methodName)
        {
            c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        /// <summary>
        /// Only a direct child whose name matches exactly is found here, whereas Unity's Find also
        /// follows slash-separated paths to deeper children.
        /// </summary>
        public Transform Find(string n) => _children.Find(child => child.name == n);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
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
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }

    public enum HorizontalWrapMode { Overflow }

    public enum VerticalWrapMode { Overflow }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase<TCall> where TCall : Delegate
    {
        protected List<TCall> calls = new List<TCall>();

        public void AddListener(TCall call) => calls.Add(call);
        public void RemoveListener(TCall call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
    }

    public class UnityEvent : UnityEventBase<Action>
    {
        public void Invoke()
        {
            foreach (Action call in calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase<Action<T0>>
    {
        public void Invoke(T0 arg0)
        {
            foreach (Action<T0> call in calls.ToArray()) call(arg0);
        }

        internal UnityEvent<T0> Copy() => new UnityEvent<T0> { calls = new List<Action<T0>>(calls) };
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize;
        public string text;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None }

        public Transition transition;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    /// <summary>Setting text fires onValueChanged; a player's finished edit is onEndEdit.Invoke(text).</summary>
    public class InputField : Selectable
    {
        private string _text = "";

        public Text textComponent;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();

        public string text
        {
            get => _text;
            set
            {
                _text = value;
                // onValueChanged fires here even when the new text equals the old, whereas Unity
                // returns early and fires nothing for unchanged text.
                onValueChanged.Invoke(value);
            }
        }

        public void SetTextWithoutNotify(string input) => _text = input;

        internal override Component Copy()
        {
            InputField copy = (InputField)base.Copy();
            copy.onValueChanged = onValueChanged.Copy();
            copy.onEndEdit = onEndEdit.Copy();
            return copy;
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }
}
