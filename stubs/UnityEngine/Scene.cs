/*
 * Stand-in for the Unity engine's scene: objects, GameObjects, components and the Transform
 * hierarchy. Components live on GameObjects, their lifecycle methods (Awake, OnEnable, Start,
 * Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy) are found by name and called by
 * reflection as the engine does, and a destroyed object compares equal to null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        public override bool Equals(object other)
        {
            Object obj = other as Object;
            if (obj == null && other != null && !(other is Object)) return false;
            return this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        /// <summary>
        /// Destroys at once, running OnDisable and OnDestroy before it returns, so the object
        /// compares equal to null straight after. Unity delays the actual destruction until after
        /// the current Update loop. A Transform passed here is removed as well, while Unity refuses
        /// to destroy a Transform component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            GameObject gameObject = obj as GameObject;
            Component component = obj as Component;
            if (gameObject != null) gameObject.DestroyNow();
            else if (component != null) component.gameObject.RemoveComponent(component);
            else obj.destroyed = true;
        }

        /// <summary>
        /// Collects only components under active roots, so FindObjectsOfType&lt;GameObject&gt;
        /// returns an empty array here. Unity returns every active GameObject.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject root in GameObject.Roots.ToArray())
            {
                if (!root.activeSelf) continue;
                foreach (Component component in root.GetComponentsInChildren<Component>(false))
                {
                    T match = component as T;
                    if (match != null) found.Add(match);
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            transform = t;
            components.Add(t);
            Roots.Add(this);
        }

        public Transform transform { get; internal set; }

        public int layer { get; set; }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (!wasActive && activeInHierarchy) Activate();
            else if (wasActive && !activeInHierarchy) Deactivate();
        }

        internal void Activate()
        {
            foreach (Component component in components.ToArray()) component.OnActivated();
            foreach (Transform child in transform.Children())
                if (child.gameObject.active) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Transform child in transform.Children())
                if (child.gameObject.active) child.gameObject.Deactivate();
            foreach (Component component in components.ToArray()) component.OnDeactivated();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject root in Roots.ToArray())
            {
                if (!root.activeInHierarchy) continue;
                if (name.IndexOf('/') >= 0)
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (root.name != path.Substring(0, slash)) continue;
                    Transform found = root.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                    continue;
                }
                foreach (Transform t in root.GetComponentsInChildren<Transform>(false))
                    if (t.name == name) return t.gameObject;
            }
            return null;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                RectTransform rect = new RectTransform();
                int index = components.IndexOf(transform);
                rect.CopyFrom(transform);
                rect.gameObject = this;
                components[index] = rect;
                return rect;
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) component.OnActivated();
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (activeInHierarchy) component.OnDeactivated();
            component.Call("OnDestroy");
            components.Remove(component);
            component.destroyed = true;
        }

        internal void DestroyNow()
        {
            if (activeInHierarchy) Deactivate();
            foreach (Transform child in transform.Children()) child.gameObject.DestroyNow();
            // OnDestroy runs on every component, including ones never awoken because their object
            // was never active. Unity calls OnDestroy only on objects that have previously been
            // active.
            foreach (Component component in components.ToArray()) component.Call("OnDestroy");
            foreach (Component component in components) component.destroyed = true;
            destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Roots.Remove(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T) return (T)(object)component;
            return default(T);
        }

        public Component GetComponent(string type)
        {
            foreach (Component component in components)
                if (component.GetType().Name == type) return component;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
                if (component is T) found.Add((T)(object)component);
            return found.ToArray();
        }

        /// <summary>
        /// Here includeInactive must always be passed. Unity also has an overload without it, which
        /// leaves out inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length == 0 ? default(T) : found[0];
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.Children()) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Searches parents whether or not they are active. Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public void SendMessage(string methodName)
        {
            SendMessage(methodName, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component component in components.ToArray())
                if (component is MonoBehaviour && component.Call(methodName)) received = true;
            // A missing receiver is only written to the console here, while Unity logs it as an
            // error.
            if (!received && options == SendMessageOptions.RequireReceiver)
                Console.WriteLine("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        private bool awoken;

        public GameObject gameObject
        {
            get { return owner; }
            internal set { owner = value; }
        }

        public Transform transform { get { return owner.transform; } }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        internal virtual bool IsEnabled { get { return true; } }

        internal void OnActivated()
        {
            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }
            if (IsEnabled && !destroyed && gameObject.activeInHierarchy) Call("OnEnable");
        }

        internal void OnDeactivated()
        {
            if (awoken && IsEnabled) Call("OnDisable");
        }

        internal bool Awoken { get { return awoken; } }

        internal bool Call(string methodName)
        {
            MethodInfo method = FindMethod(GetType(), methodName);
            if (method == null) return false;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("Exception in " + GetType().Name + "." + methodName + ": " + e.InnerException);
            }
            return true;
        }

        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        private static MethodInfo FindMethod(Type type, string methodName)
        {
            string key = type.AssemblyQualifiedName + ":" + methodName;
            MethodInfo method;
            if (methods.TryGetValue(key, out method)) return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[key] = method;
            return method;
        }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(string type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public void SendMessage(string methodName) { owner.SendMessage(methodName); }
        public void SendMessage(string methodName, SendMessageOptions options) { owner.SendMessage(methodName, options); }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!Awoken || destroyed || !gameObject.activeInHierarchy) return;
                Call(value ? "OnEnable" : "OnDisable");
            }
        }

        internal override bool IsEnabled { get { return isEnabled; } }

        public bool isActiveAndEnabled { get { return isEnabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }
}
