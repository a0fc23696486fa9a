// Stand-in for the Unity engine, not Unity itself: scene objects, components and their life cycle
// (Awake/OnEnable on activation, OnDestroy, Unity's null for destroyed objects, Instantiate with children).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        /// <summary>
        /// Destruction is immediate here, while Unity defers it to the end of the frame. Unity also
        /// refuses to destroy a Transform, which this removes like any other component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyTree();
            }
            else if (obj is Component component && !component.destroyed)
            {
                component.gameObject.components.Remove(component);
                component.DestroyComponent();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((target as Component)?.gameObject ?? (GameObject) target).keepOnLoad = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = original.Clone(parent);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            if (copy.activeInHierarchy)
            {
                copy.Awaken();
            }

            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;

        /// <summary>
        /// Any string is accepted, while Unity throws when a tag the project has not defined is
        /// set.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform {gameObject = this};
            components.Add(transform);
            all.Add(this);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            all.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T {gameObject = this};
            components.Add(component);
            if (activeInHierarchy)
            {
                (component as MonoBehaviour)?.Enable();
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
            {
                return;
            }

            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }

            // Deactivating only clears the flag. Unity would call OnDisable on the object's
            // behaviours and stop their coroutines, which here pause and resume on reactivation.
            activeSelf = value;
            if (activeInHierarchy)
            {
                Awaken();
            }
        }

        internal void Awaken()
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                behaviour.Enable();
            }

            foreach (var child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.Awaken();
                }
            }
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) {tag = tag, activeSelf = activeSelf};
            copy.transform.SetParent(parent);
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (var component in components.Where(c => c != transform))
            {
                var clone = component.CloneComponent();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }

            foreach (var child in transform.children)
            {
                child.gameObject.Clone(copy.transform);
            }

            return copy;
        }

        internal void DestroyTree()
        {
            if (destroyed)
            {
                return;
            }

            destroyed = true;
            all.Remove(this);
            transform.parent?.children.Remove(transform);
            foreach (var component in components.ToArray())
            {
                component.DestroyComponent();
            }

            foreach (var child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>
        /// MemberwiseClone copies every field, private and non-serialized ones too, and shares
        /// referenced objects; Unity's Instantiate copies serialized fields only.
        /// </summary>
        internal virtual Component CloneComponent() => (Component) MemberwiseClone();

        internal virtual void DestroyComponent()
        {
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Positions are stored per object, so moving a parent does not move its children, unlike
        /// Unity, where a child follows its parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Coroutine
    {
        private readonly IEnumerator routine;
        private float resumeAt;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        // Runs the routine to its next yield when its wait is over; false once it has ended.
        internal bool Resume()
        {
            if (Time.realtimeSinceStartup < resumeAt)
            {
                return true;
            }

            if (!routine.MoveNext())
            {
                return false;
            }

            // Any other yielded value, a nested IEnumerator or Coroutine included, waits one
            // frame, where Unity waits for the nested routine to finish.
            if (routine.Current is WaitForSecondsRealtime wait)
            {
                resumeAt = Time.realtimeSinceStartup + wait.waitTime;
            }

            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    public class MonoBehaviour : Component
    {
        private bool awoken;
        private List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Resume())
            {
                coroutines.Add(coroutine);
            }

            return coroutine;
        }

        internal void Enable()
        {
            if (destroyed)
            {
                return;
            }

            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }

            Call("OnEnable");
        }

        internal void RunCoroutines()
        {
            coroutines.RemoveAll(coroutine => !coroutine.Resume());
        }

        // Unity calls its messages by name on whichever behaviour declares them.
        internal void Call(string message)
        {
            if (!awoken || (destroyed && message != "OnDestroy"))
            {
                return;
            }

            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal override Component CloneComponent()
        {
            var clone = (MonoBehaviour) base.CloneComponent();
            clone.awoken = false;
            clone.coroutines = new List<Coroutine>();
            return clone;
        }

        internal override void DestroyComponent()
        {
            if (!destroyed)
            {
                base.DestroyComponent();
                Call("OnDestroy");
            }
        }
    }
}
