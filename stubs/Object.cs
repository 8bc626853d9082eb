// Stand-in for the engine's object model (UnityEngine): Object, GameObject, Component, Transform,
// RectTransform, Behaviour and MonoBehaviour with coroutines. Written from the scripts' calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public class Object
    {
        string _name = string.Empty;
        internal bool destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }

        /// <summary>False for null and for a destroyed object, as the engine's objects test.</summary>
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static void Destroy(Object obj)
        {
            if (obj)
                obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// Does nothing here, whereas Unity moves the object to a scene that is kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Clones the original's game object with its children and components; fields of the clone's
        /// scripts that pointed into the original's hierarchy point at the clone's copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be cloned here, and any other object fails the
            // cast. Unity's Instantiate also copies other objects, such as materials.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";

            foreach (var pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                    Engine.CopySerializedFields(pair.Key, pair.Value, map);
            }

            clone.transform.SetParent(parent);
            foreach (var pair in map)
            {
                if (pair.Value is Behaviour)
                    Engine.Awake((Component)pair.Value);
            }
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new RectTransform());
            Engine.objects.Add(this);
        }

        /// <summary>Always a RectTransform in this stand-in.</summary>
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (_active == value)
                return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy)
                PropagateActive(!was);
        }

        internal void PropagateActive(bool now)
        {
            foreach (var c in components.ToArray())
            {
                var b = c as Behaviour;
                if (b == null || !b.enabled)
                    continue;
                if (now)
                    Engine.Call(b, "OnEnable");
                else
                {
                    (b as MonoBehaviour)?.StopAllCoroutines();
                    Engine.Call(b, "OnDisable");
                }
            }
            foreach (var child in transform.children.ToArray())
            {
                if (child.gameObject._active)
                    child.gameObject.PropagateActive(now);
            }
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Runs Awake at once, and OnEnable when the object is active.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs even when the object is inactive, whereas Unity holds Awake back until
            // the object first becomes active.
            if (c is Behaviour)
                Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (type.IsInstanceOfType(c) && c)
                    return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var go = new GameObject(name);
            go._active = _active;
            map[this] = go;
            map[transform] = go.transform;
            transform.CopyTo(go.transform);
            foreach (var c in components)
            {
                if (c is Transform)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(go.transform);
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (activeInHierarchy)
                PropagateActive(false);
            transform.SetParent(null);
            DestroyTree();
        }

        void DestroyTree()
        {
            foreach (var child in transform.children.ToArray())
                child.gameObject.DestroyTree();
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour)
                    Engine.Call(c, "OnDestroy");
                c.destroyed = true;
            }
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>This object and its children, depth first; inactive objects are skipped.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, List<T> found)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            foreach (var c in t.gameObject.components)
            {
                if (c is T match)
                    found.Add(match);
            }
            foreach (var child in t.children)
                Collect(child, found);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            var b = this as Behaviour;
            if (b != null && gameObject.activeInHierarchy)
            {
                (b as MonoBehaviour)?.StopAllCoroutines();
                Engine.Call(b, "OnDisable");
            }
            if (b != null)
                Engine.Call(b, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>The stand-in keeps no world space: this is the local rotation.</summary>
        public Quaternion rotation { get { return localRotation; } set { localRotation = value; } }

        public Transform parent { get { return _parent; } set { SetParent(value); } }

        /// <summary>
        /// Local position, scale and rotation stay as they are, as with Unity's SetParent(parent,
        /// false). Unity's one-argument SetParent keeps the world position instead.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            bool was = gameObject.activeInHierarchy;
            if (_parent != null)
                _parent.children.Remove(this);
            _parent = newParent;
            if (newParent != null)
                newParent.children.Add(this);
            bool now = gameObject.activeInHierarchy;
            if (was != now)
                gameObject.PropagateActive(now);
        }

        /// <summary>
        /// Matches only a direct child's exact name, whereas Unity's Find also accepts a path such
        /// as a/b.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (var c in children)
            {
                if (c.name == childName)
                    return c;
            }
            return null;
        }

        public int GetSiblingIndex() { return _parent == null ? 0 : _parent.children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
                return;
            _parent.children.Remove(this);
            _parent.children.Insert(Mathf.Clamp(index, 0, _parent.children.Count), this);
        }

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localScale = localScale;
            other.localRotation = localRotation;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        /// <summary>Anchors are at the centre in this stand-in, so this is the local position's x and y.</summary>
        public Vector2 anchoredPosition
        {
            get { return localPosition; }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Centred on the pivot, sized by sizeDelta.</summary>
        public Rect rect { get { return new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal)
                s.x = size;
            else
                s.y = size;
            sizeDelta = s;
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            var rt = (RectTransform)other;
            rt.sizeDelta = sizeDelta;
            rt.anchorMax = anchorMax;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it runs neither OnEnable nor OnDisable, whereas Unity's enabled
        /// does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
        internal int steppedFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started;

        /// <summary>Runs to the first yield at once; the rest runs in the frames after.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive object, whereas Unity refuses with an error.
            var co = new Coroutine { routine = routine };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines)
                co.done = true;
            coroutines.Clear();
        }

        internal void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            bool more;
            try
            {
                more = co.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                co.done = true;
                coroutines.Remove(co);
                return;
            }
            var wait = co.routine.Current as WaitForSeconds;
            // Only WaitForSeconds delays here. A yielded Coroutine, a nested IEnumerator or any
            // other value resumes on the next frame, whereas Unity waits for a yielded coroutine
            // to finish.
            co.resumeAt = wait == null ? 0 : Time.time + wait.seconds;
        }

        internal void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (!co.done && co.steppedFrame < Time.frameCount && Time.time >= co.resumeAt - 1e-4f)
                    Step(co);
            }
        }

        public static void print(object message) { Debug.Log(message); }
    }
}
