// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, Resources, Scene). The engine can't be had here; this keeps the rules
// the plug-in relies on: a destroyed object equals null, Awake runs when an object in the scene
// becomes active, OnDestroy runs on Destroy, Instantiate clones a hierarchy, and a bundle's prefab
// sits outside every scene and never wakes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();

        private readonly int m_instanceId;
        private string m_name = string.Empty;
        private bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextInstanceId;
            s_live.Add(m_instanceId, this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? string.Empty; }
        }

        public int GetInstanceID() { return m_instanceId; }

        internal static IEnumerable<Object> Live { get { return s_live.Values; } }

        public static bool operator ==(Object a, Object b)
        {
            // As in Unity, a destroyed object compares equal to null.
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object obj) { return (object)obj != null && !obj.m_destroyed; }

        public override bool Equals(object other)
        {
            Object obj = other as Object;
            return obj != null ? this == obj : other == null && m_destroyed;
        }

        public override int GetHashCode() { return m_instanceId; }

        public override string ToString() { return name; }

        /// <summary>Destroys at once (Unity waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null && !obj.m_destroyed) obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject()
        {
            m_destroyed = true;
            s_live.Remove(m_instanceId);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject gameObject = original as GameObject ?? (original as Component)?.gameObject;
            // Only a GameObject or a Component can be cloned here; Unity's Instantiate also copies
            // other objects such as materials or ScriptableObjects.
            if ((object)gameObject == null) throw new NotSupportedException("Instantiate of " + typeof(T).Name);
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject.Clone(gameObject, map, gameObject.transform.position, gameObject.transform.rotation);
            return (T)map[original];
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return GameObject.Clone(original, new Dictionary<Object, Object>(), position, rotation);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, in the scene or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object obj in Object.Live) if (obj is T typed) found.Add(typed);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        /// <summary>True for a bundle's prefab: it is in no scene and its components never wake.</summary>
        internal bool m_isAsset;
        internal bool m_destroying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Transform transform = new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        private GameObject Root
        {
            get { Transform t = transform; while (t.parent != null) t = t.parent; return t.gameObject; }
        }

        public Scene scene { get { return new Scene(!Root.m_isAsset); } }

        /// <summary>
        /// Only Awake runs on activation; Unity also calls OnEnable and later Start, and OnDisable
        /// on deactivation, none of which this stub calls.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value) WakeHierarchy();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = AttachNew(type);
            if (activeInHierarchy && !Root.m_isAsset) component.Wake();
            return component;
        }

        private Component AttachNew(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components) if (component is T typed && component) return typed;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components) if (type.IsInstanceOfType(component) && component) return component;
            return null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject.m_components) if (component is T typed && component) found.Add(typed);
            foreach (Transform child in gameObject.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>Calls the named parameterless method on every component of this object; the host's frame tick.</summary>
        public void SendMessage(string methodName)
        {
            // Unity's SendMessage by default logs an error when no component has the method; here
            // nothing happens.
            foreach (Component component in m_components.ToArray()) if (component) component.Invoke(methodName);
        }

        private void WakeHierarchy()
        {
            if (!activeInHierarchy || Root.m_isAsset) return;
            foreach (Component component in m_components.ToArray()) if (component) component.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.WakeHierarchy();
        }

        internal override void OnDestroyObject()
        {
            m_destroying = true;
            Transform own = transform;
            foreach (Transform child in own.m_children.ToArray()) Destroy(child.gameObject);
            own.SetParent(null);
            for (int i = m_components.Count - 1; i >= 0; i--) Destroy(m_components[i]);
            base.OnDestroyObject();
        }

        internal static GameObject Clone(GameObject original, Dictionary<Object, Object> map, Vector3 position, Quaternion rotation)
        {
            GameObject copy = CopyObjects(original, map, null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            return Finish(copy, map);
        }

        private static GameObject Finish(GameObject copy, Dictionary<Object, Object> map)
        {
            // Serialized fields are copied once every part exists, so references inside the clone
            // point at the clone's own parts. The clone is in the scene and wakes.
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopySerializedFields(source, (Component)pair.Value, map);
            copy.name += "(Clone)";
            copy.WakeHierarchy();
            return copy;
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map, Transform parent)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_activeSelf = source.m_activeSelf;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            map[source] = copy;
            map[source.transform] = copy.transform;
            for (int i = 1; i < source.m_components.Count; i++) map[source.m_components[i]] = copy.AttachNew(source.m_components[i].GetType());
            foreach (Transform child in source.transform.m_children) CopyObjects(child.gameObject, map, copy.transform);
            return copy;
        }

        private static void CopySerializedFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsInitOnly || field.IsNotSerialized) continue;
                    if (!field.IsPublic && !Attribute.IsDefined(field, typeof(SerializeField))) continue;
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object obj = value as Object;
            if ((object)obj != null) return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            if (value is Object[] array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array[i], map), i);
                return copy;
            }
            // Plain class instances, lists and arrays of non-Object values are passed through
            // unchanged, so the clone shares the original's EffectList objects; Unity's
            // Instantiate gives the clone its own copy of serializable class fields.
            return value;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        private bool m_awake;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject != null ? m_gameObject.transform : null; } }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            Invoke("Awake");
        }

        internal void Invoke(string methodName)
        {
            for (Type type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // As in Unity, an exception in a message is logged and does not reach the caller.
                try { method.Invoke(this, null); }
                catch (TargetInvocationException exception) { Debug.LogError(exception.InnerException); }
                return;
            }
        }

        internal override void OnDestroyObject()
        {
            if (m_awake) Invoke("OnDestroy");
            if (m_gameObject != null) m_gameObject.m_components.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: setting it calls no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value); }
        }

        /// <summary>As in Unity, a Transform goes only with its GameObject.</summary>
        internal override void OnDestroyObject()
        {
            if (m_gameObject.m_destroying) base.OnDestroyObject();
        }

        /// <summary>
        /// The local position and rotation are kept, so the world pose moves with the new parent;
        /// Unity's SetParent(parent) and its parent setter keep the world pose instead.
        /// </summary>
        public void SetParent(Transform parent)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public Vector3 position
        {
            // No scale enters these sums, since this Transform has none; in Unity a parent's scale
            // also multiplies the child's offset.
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_loaded;

        internal Scene(bool loaded) { m_loaded = loaded; }

        public bool isLoaded { get { return m_loaded; } }
        public bool IsValid() { return m_loaded; }
    }
}
