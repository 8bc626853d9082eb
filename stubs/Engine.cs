// Stand-in for the engine's player loop and scene load (UnityEngine): runs the scripts' event
// functions frame by frame and fills the scripts' scene references with fresh objects.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Every live game object, in the order they were made.</summary>
        public static IEnumerable<GameObject> Objects { get { return objects.ToArray(); } }

        /// <summary>True once Application.Quit has run its frame and OnApplicationQuit.</summary>
        public static bool HasQuit { get; private set; }

        internal static void Awake(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb != null)
                scripts.Add(mb);
            Call(c, "Awake");
            if (((Behaviour)c).enabled && c.gameObject.activeInHierarchy)
                Call(c, "OnEnable");
        }

        internal static void Call(Component c, string method)
        {
            MethodInfo m = Find(c.GetType(), method);
            if (m == null)
                return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static MethodInfo Find(Type type, string method)
        {
            string key = type.FullName + "." + method;
            MethodInfo m;
            if (methods.TryGetValue(key, out m))
                return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, Declared, null, Type.EmptyTypes, null);
            methods[key] = m;
            return m;
        }

        static bool Runs(MonoBehaviour mb) { return mb && mb.enabled && mb.gameObject.activeInHierarchy; }

        /// <summary>
        /// One frame, which is also one fixed step: Start for scripts not yet started, then
        /// FixedUpdate, Update and the coroutines; then time advances by Time.fixedDeltaTime. Each
        /// frame also lets a millisecond of real time pass, so the scripts' own threads keep pace.
        /// </summary>
        public static void Frame()
        {
            Input.BeginFrame();
            MonoBehaviour[] now = scripts.ToArray();
            foreach (var mb in now)
            {
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            }
            foreach (var method in new[] { "FixedUpdate", "Update" })
            {
                foreach (var mb in now)
                {
                    if (Runs(mb) && mb.started)
                        Call(mb, method);
                }
            }
            foreach (var mb in now)
            {
                if (Runs(mb))
                    mb.RunCoroutines();
            }
            Thread.Sleep(1);
            Time.frameCount++;
            Time.time = (float)(Time.frameCount * (double)Time.fixedDeltaTime);
            scripts.RemoveAll(mb => !mb);
            if (Application.quitRequested && !HasQuit)
            {
                foreach (var mb in scripts.ToArray())
                    Call(mb, "OnApplicationQuit");
                HasQuit = true;
            }
        }

        /// <summary>Ends the scene as the engine does on exit: OnApplicationQuit, then every object destroyed.</summary>
        public static void Shutdown()
        {
            if (!HasQuit)
            {
                foreach (var mb in scripts.ToArray())
                    Call(mb, "OnApplicationQuit");
            }
            foreach (var go in objects.ToArray())
            {
                if (go.transform.parent == null)
                    Object.Destroy(go);
            }
            objects.Clear();
            scripts.Clear();
            Time.frameCount = 0;
            Time.time = 0;
            Application.quitRequested = false;
            HasQuit = false;
            Input.Reset();
        }

        /// <summary>
        /// The scene load's part: every serialized field of an engine type that is still null, in
        /// every script, gets a fresh child object named after the field. Array lengths come from
        /// lengthOf(fieldName).
        /// </summary>
        public static void Fill(Func<string, int> lengthOf)
        {
            foreach (var go in objects.ToArray())
            {
                foreach (var c in go.components.ToArray())
                {
                    if (IsScript(c.GetType()))
                        FillFields(c, go, string.Empty, lengthOf);
                }
            }
        }

        static bool IsScript(Type t) { return typeof(MonoBehaviour).IsAssignableFrom(t) && t.Assembly != typeof(Engine).Assembly; }

        static bool IsSerialized(FieldInfo f)
        {
            // Readonly fields count as serialized here, whereas Unity leaves readonly fields out.
            return (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(HideInInspector), false) && !f.IsDefined(typeof(NonSerializedAttribute), false);
        }

        static bool IsSerializableClass(Type t)
        {
            return t.IsClass && !t.IsArray && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(t);
        }

        static void FillFields(object target, GameObject owner, string prefix, Func<string, int> lengthOf)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Declared))
                {
                    if (!IsSerialized(f))
                        continue;
                    Type ft = f.FieldType;
                    object value = f.GetValue(target);
                    string name = prefix + f.Name;
                    // A serialized string, number array or string array that is null stays null,
                    // whereas Unity's scene load gives an empty string or an empty array.
                    if (typeof(Object).IsAssignableFrom(ft))
                    {
                        // Every unset reference gets a new object, whereas in a Unity scene an
                        // unassigned reference stays null.
                        if (!(Object)value)
                            f.SetValue(target, Make(ft, name, owner, lengthOf));
                    }
                    else if (ft.IsArray && value == null)
                    {
                        Type et = ft.GetElementType();
                        bool isObject = typeof(Object).IsAssignableFrom(et), isClass = IsSerializableClass(et);
                        if (!isObject && !isClass && !(et.IsValueType && et.Assembly == typeof(Engine).Assembly))
                            continue;
                        Array arr = Array.CreateInstance(et, lengthOf(f.Name));
                        for (int i = 0; i < arr.Length; i++)
                        {
                            string itemName = string.Format("{0}[{1}]", name, i);
                            if (isObject)
                                arr.SetValue(Make(et, itemName, owner, lengthOf), i);
                            else if (isClass)
                            {
                                object item = Activator.CreateInstance(et);
                                FillFields(item, owner, itemName + ".", lengthOf);
                                arr.SetValue(item, i);
                            }
                        }
                        f.SetValue(target, arr);
                    }
                    else if (IsSerializableClass(ft))
                    {
                        value = value ?? Activator.CreateInstance(ft);
                        FillFields(value, owner, name + ".", lengthOf);
                        f.SetValue(target, value);
                    }
                }
            }
        }

        static Object Make(Type t, string name, GameObject owner, Func<string, int> lengthOf)
        {
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
            {
                var go = new GameObject(name);
                go.transform.SetParent(owner.transform);
                if (t == typeof(GameObject))
                    return go;
                Component c = typeof(Transform).IsAssignableFrom(t) ? go.transform : go.AddComponent(t);
                if (IsScript(t))
                    FillFields(c, go, string.Empty, lengthOf);
                return c;
            }
            var o = (Object)Activator.CreateInstance(t, true);
            o.name = name;
            return o;
        }

        /// <summary>Instantiate's copy: serialized fields, with references into the original pointed at the clone.</summary>
        internal static void CopySerializedFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Declared))
                {
                    if (IsSerialized(f))
                        f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object mapped;
            var o = value as Object;
            if (o != null && map.TryGetValue(o, out mapped))
                return mapped;
            var arr = value as Array;
            if (arr != null && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
            {
                arr = (Array)arr.Clone();
                for (int i = 0; i < arr.Length; i++)
                    arr.SetValue(Remap(arr.GetValue(i), map), i);
            }
            return arr ?? value;
        }
    }
}
