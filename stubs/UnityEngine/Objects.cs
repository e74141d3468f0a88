// Stand-in for the Unity engine: the objects of a scene. Object (a destroyed one compares equal to
// null, as in the engine), GameObject, Component, Behaviour, MonoBehaviour and Transform. The frame
// loop that drives the behaviours and carries out queued destruction is in Loop.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        // Set once the object is destroyed; from then on it compares equal to null.
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        // A GameObject or a Component is queued and destroyed at the end of the frame; any other
        // object (a texture, a material, a mesh) is destroyed at once.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject || obj is Component) Loop.Queue(obj);
            else obj.destroyed = true;
        }

        // The GameObjects and components of that type in the scene.
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.all)
            {
                if (go.destroyed) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component component in go.components)
                {
                    if (type.IsInstanceOfType(component)) found.Add(component);
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Object[] found = FindObjectsOfType(typeof(T));
            T[] typed = new T[found.Length];
            for (int i = 0; i < found.Length; i++) typed[i] = (T)found[i];
            return typed;
        }

        // Two objects are equal when they are the same one and it is not destroyed; a destroyed
        // object is equal to null and to every other destroyed object.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }
    }

    public sealed class GameObject : Object
    {
        // Every GameObject not yet destroyed, in the order they were made.
        internal static readonly List<GameObject> all = new List<GameObject>();

        // Its components in the order they were added; the Transform is the first.
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Makes the component, lets a built-in one set itself up, then wakes a behaviour
        // (Awake runs at once, inside this call).
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            component.Added();
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null) Loop.Awaken(behaviour);
            return component;
        }

        // The first component of that type, or null.
        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T) return (T)(object)component;
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T) found.Add((T)(object)component);
            }
            return found.ToArray();
        }

        // The list is emptied, then given every component of that type.
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component)) results.Add(component);
            }
        }

        // Destroys the children first, then the components (each behaviour hears OnDestroy),
        // then the GameObject itself.
        internal void Unmake()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Unmake();
            foreach (Component component in components.ToArray())
            {
                if (component != transform) component.Unmake();
            }
            Transform parent = transform.parent;
            if (parent != null) parent.children.Remove(transform);
            transform.destroyed = true;
            components.Clear();
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        // A component goes by its GameObject's name.
        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            gameObject.GetComponents(type, results);
        }

        // Called by AddComponent before Awake, so a built-in component can set itself up.
        internal virtual void Added()
        {
        }

        // A behaviour hears OnDestroy; then the component is destroyed and leaves its GameObject.
        internal void Unmake()
        {
            if (destroyed) return;
            MonoBehaviour behaviour = this as MonoBehaviour;
            if (behaviour != null) Loop.Tell(behaviour, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        // Nothing here disables a behaviour or makes a GameObject inactive.
        public bool isActiveAndEnabled
        {
            get { return true; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Whether Start has been called.
        internal bool started;
    }

    // Where a GameObject is: its place, turn and scale against its parent (or the world when it
    // has none). A child moves with its parent.
    public sealed class Transform : Component
    {
        private Transform parentTransform;

        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.localToWorldMatrix.inverse.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        // From this transform's space to the world's: scale, then turn, then move, then the
        // parent's own.
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        // A point in this transform's space, in the world.
        public Vector3 TransformPoint(Vector3 point)
        {
            return localToWorldMatrix.MultiplyPoint3x4(point);
        }

        // With worldPositionStays the world place, turn and scale are kept and the local ones
        // worked out against the new parent; without, the local ones are kept.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = Scaled();
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 above = newParent == null ? Vector3.one : newParent.Scaled();
            localScale = new Vector3(worldScale.x / above.x, worldScale.y / above.y, worldScale.z / above.z);
        }

        // The scales down from the root multiplied axis by axis, the turns between left out.
        private Vector3 Scaled()
        {
            Vector3 above = parentTransform == null ? Vector3.one : parentTransform.Scaled();
            return new Vector3(above.x * localScale.x, above.y * localScale.y, above.z * localScale.z);
        }
    }
}
