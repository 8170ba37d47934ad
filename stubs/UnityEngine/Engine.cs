// Stand-in for the Unity engine's player loop: the life-cycle messages, coroutines, deferred Destroy and
// Instantiate. The class Engine is the stand-in's own (the real engine has none): the start and the tests
// drive frames with Engine.Step. Not the engine: see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> _destroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> _order = new Dictionary<Type, int>();

        /// <summary>One frame: Start, FixedUpdate, Update, coroutines, LateUpdate, then the Destroys that are due.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // One ordering serves the whole frame: behaviours created during it are not started until the next.
            List<MonoBehaviour> behaviours = Ordered();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.live || b.started) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
            }
            // FixedUpdate runs exactly once per Step with the frame's deltaTime, unlike Unity,
            // which runs it zero or more times per frame on the fixed timestep.
            Run(behaviours, "FixedUpdate");
            Run(behaviours, "Update");
            // Yielded values are ignored here: every coroutine resumes once per frame after
            // Update. WaitForSeconds, WaitForFixedUpdate or WaitForEndOfFrame therefore wait a
            // single frame, unlike Unity, which honours them.
            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c.frame == Time.frameCount) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy || !Resume(c)) _coroutines.Remove(c);
            }
            Run(behaviours, "LateUpdate");
            var due = _destroys.Where(d => d.due <= Time.time).ToList();
            _destroys.RemoveAll(d => d.due <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
        }

        /// <summary>Destroys every object at once, as a scene change does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject root in Objects.Where(o => o.transform._parent == null).ToList()) DestroyNow(root);
            _destroys.Clear();
            _coroutines.Clear();
        }

        /// <summary>OnApplicationQuit on every live behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Ordered()) if (b.live) Call(b, "OnApplicationQuit");
            UnloadScene();
        }

        static List<MonoBehaviour> Ordered() => Components.OfType<MonoBehaviour>()
            .OrderBy(b => ExecutionOrder(b.GetType())).ThenBy(b => b.GetInstanceID()).ToList();

        static int ExecutionOrder(Type type)
        {
            if (!_order.TryGetValue(type, out int order))
                _order[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        static void Run(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours) if (b.live && b.started) Call(b, message);
        }

        static object Call(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!_methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _methods[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + type.Name + "." + message + ": " + e.InnerException); return null; }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine, frame = Time.frameCount };
            if (Resume(c)) _coroutines.Add(c);
            return c;
        }

        static bool Resume(Coroutine c)
        {
            try { return c.routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("Exception in coroutine of " + c.owner.GetType().Name + ": " + e); return false; }
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.gameObject = go;
            go.components.Add(c);
            Components.Add(c);
        }

        /// <summary>Awake once the object is first active, then OnEnable or OnDisable as the behaviour's state flips.</summary>
        internal static void Sync(MonoBehaviour b)
        {
            if (b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            bool live = active && b.enabledSelf && b.awoken && !b.destroyed;
            if (live == b.live) return;
            b.live = live;
            Call(b, live ? "OnEnable" : "OnDisable");
        }

        internal static void Sync(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true)) Sync(b);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj) _destroys.Add((obj, Time.time + t));
        }

        static void DestroyNow(Object obj)
        {
            // Destroying a Transform silently does nothing here, whereas Unity logs an error.
            if (!obj || obj is Transform) return;
            if (obj is GameObject go)
            {
                Component[] all = go.GetComponentsInChildren<Component>(true);
                foreach (MonoBehaviour b in all.OfType<MonoBehaviour>()) Disable(b);
                foreach (MonoBehaviour b in all.OfType<MonoBehaviour>()) if (b.awoken) Call(b, "OnDestroy");
                go.transform._parent?.children.Remove(go.transform);
                foreach (Component c in all) { c.destroyed = true; c.gameObject.destroyed = true; }
                Components.RemoveAll(c => c.destroyed);
                Objects.RemoveAll(o => o.destroyed);
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour b)
                {
                    Disable(b);
                    if (b.awoken) Call(b, "OnDestroy");
                }
                comp.gameObject.components.Remove(comp);
                Components.Remove(comp);
            }
            obj.destroyed = true;
        }

        static void Disable(MonoBehaviour b)
        {
            if (!b.live) return;
            b.live = false;
            Call(b, "OnDisable");
        }

        /// <summary>
        /// Copies the original's object with its children at scene root. Engine components copy all their data,
        /// scripts their public fields; references into the copied hierarchy point at the copies.
        /// </summary>
        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source) throw new ArgumentException("Instantiate needs a live GameObject or component.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, null, map);
            copy.name = source.name + "(Clone)";
            copy.transform.localPosition = position ?? source.transform.position;
            copy.transform.localRotation = rotation ?? source.transform.rotation;
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            Sync(copy);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, _active = source.activeSelf };
            Transform t = go.transform, s = source.transform;
            map[source] = go;
            map[s] = t;
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            if (parent != null)
            {
                t._parent = parent;
                parent.children.Add(t);
            }
            foreach (Component c in source.components.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(go, n);
                map[c] = n;
            }
            foreach (Transform child in s.children.ToArray()) CloneTree(child.gameObject, t, map);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Script fields are copied only when public. Private fields marked SerializeField
            // therefore keep their constructed values in the copy, unlike Unity. Public fields
            // Unity does not serialize, such as NonSerialized fields or dictionaries, are copied
            // or shared here anyway.
            bool script = from.GetType().Assembly != typeof(Engine).Assembly;
            for (Type t = from.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if ((!script || f.IsPublic) && !f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array a)
            {
                var n = (Array)a.Clone();
                for (int i = 0; i < n.Length; i++) n.SetValue(Remap(a.GetValue(i), map), i);
                return n;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) n.Add(Remap(item, map));
                return n;
            }
            return value;
        }
    }
}
