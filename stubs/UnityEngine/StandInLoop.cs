// Stand-in for the Unity player loop, Time and Debug: the host (example, tests) drives frames here; src/ never calls StandInLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Advances only by the deltaTime the host passes to RunFrame, whereas in Unity this
        /// follows wall-clock time whatever the frame deltas are.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static partial class Debug
    {
        /// <summary>
        /// Writes to standard output with an "[Error]" prefix rather than to Unity's log, and
        /// records no stack trace.
        /// </summary>
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => System.Console.WriteLine("[Error] " + exception);
    }

    public static class StandInLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private sealed class Invoke { public MonoBehaviour Owner; public string Method; public double Due; public float Rate; }
        private static readonly List<Invoke> s_invokes = new List<Invoke>();
        private static readonly List<Coroutine> s_routines = new List<Coroutine>();
        private static readonly List<(Object obj, double due)> s_later = new List<(Object, double)>();
        private static double s_fixed;

        // ---- host plumbing ----
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            double dt = (double)(decimal)deltaTime, scaled = dt * (double)(decimal)Time.timeScale;
            Time.unscaledDeltaTime = deltaTime; Time.deltaTime = (float)scaled;
            Time.unscaledTimeAsDouble += dt; Time.unscaledTime = (float)Time.unscaledTimeAsDouble;
            Time.timeAsDouble += scaled; Time.time = (float)Time.timeAsDouble;
            Time.realtimeSinceStartupAsDouble += dt; Time.realtimeSinceStartup = (float)Time.realtimeSinceStartupAsDouble;
            foreach (var b in Live()) if (!b.m_started) { b.m_started = true; Send(b, Msg.Start); }
            float frameDelta = Time.deltaTime; int steps = 0; double step = (double)(decimal)Time.fixedDeltaTime;
            // Fixed steps catch up to scaled time with at most 1000 per frame, after which fixed
            // time jumps straight to the current time; Unity instead bounds the catch-up with
            // Time.maximumDeltaTime.
            while (step > 0d && s_fixed + step <= Time.timeAsDouble + 1E-6 && steps++ < 1000)
            {
                s_fixed += step; Time.fixedTime = (float)s_fixed; Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in Live()) if (b.m_started) Send(b, Msg.FixedUpdate);
            }
            if (steps > 1000) { s_fixed = Time.timeAsDouble; Time.fixedTime = Time.time; }
            Time.deltaTime = frameDelta;
            foreach (var b in Live()) if (b.m_started) Send(b, Msg.Update);
            RunInvokes();
            RunLater();
            RunRoutines(false);
            foreach (var b in Live()) if (b.m_started) Send(b, Msg.LateUpdate);
            RunRoutines(true);
        }

        public static void Reset()
        {
            foreach (var go in s_objects.ToArray()) if (go.transform.m_parent == null) DestroyNow(go);
            foreach (var go in s_objects.ToArray()) DestroyNow(go);
            s_objects.Clear(); s_invokes.Clear(); s_routines.Clear(); s_later.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.fixedTime = Time.realtimeSinceStartup = 0f;
            Time.timeAsDouble = Time.unscaledTimeAsDouble = Time.realtimeSinceStartupAsDouble = 0d;
            Time.frameCount = 0; s_fixed = 0d; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
        }

        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        private static int Order(Type t) { if (!s_order.TryGetValue(t, out var o)) s_order[t] = o = (t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0); return o; }
        private static List<MonoBehaviour> Live()
        {
            var l = new List<MonoBehaviour>();
            foreach (var go in s_objects.ToArray()) if (go.Running) foreach (var c in go.m_components) if (c is MonoBehaviour b && b.m_Enabled && !b.m_destroyed) l.Add(b);
            // Behaviours sort by DefaultExecutionOrder and then by their position in the object
            // and component lists, whereas Unity defines no order among scripts that share the
            // same value.
            return l.Select((b, i) => (b, i)).OrderBy(x => Order(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
        }

        // ---- messages ----
        private enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }
        private static readonly Dictionary<Type, MethodInfo[]> s_messages = new Dictionary<Type, MethodInfo[]>();
        internal static MethodInfo FindMethod(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
        private static void Send(Component c, Msg msg)
        {
            if (!(c is MonoBehaviour) || c.m_destroyed && msg != Msg.OnDestroy && msg != Msg.OnDisable) return;
            var type = c.GetType();
            if (!s_messages.TryGetValue(type, out var ms))
            {
                var names = Enum.GetNames(typeof(Msg)); ms = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++) ms[i] = FindMethod(type, names[i]);
                s_messages[type] = ms;
            }
            var m = ms[(int)msg]; if (m == null) return;
            // A Start declared to return IEnumerator only creates its iterator here and none of
            // its body runs, since the returned value is dropped, whereas Unity starts such a
            // Start as a coroutine.
            Call(c, m);
        }
        private static void Call(object target, MethodInfo m)
        {
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ---- activation ----
        internal static Component Add(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform)) return MakeRect(go);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null) return null;
            // RequireComponent is not honoured here, so the components a type requires are not
            // added with it as Unity's AddComponent would add them.
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = go; go.m_components.Add(c);
            if (typeof(UnityEngine.EventSystems.UIBehaviour).IsAssignableFrom(type)) MakeRect(go);
            if (go.Running) Wake(c);
            return c;
        }
        internal static RectTransform MakeRect(GameObject go)
        {
            if (go.transform is RectTransform r) return r;
            var old = go.transform; var rt = new RectTransform { m_gameObject = go, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale, m_parent = old.m_parent };
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var ch in old.m_children) { ch.m_parent = rt; rt.m_children.Add(ch); }
            go.m_components[0] = rt; old.m_destroyed = true;
            return rt;
        }
        private static void Wake(Component c)
        {
            if (c.m_destroyed) return;
            if (!c.m_awoken) { c.m_awoken = true; Send(c, Msg.Awake); }
            if (c is Behaviour b && b.m_Enabled && !b.m_enableCalled && !b.m_destroyed && b.m_gameObject.Running) { b.m_enableCalled = true; Send(b, Msg.OnEnable); }
        }
        internal static void ActiveChanged(GameObject go, bool now)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (now) Wake(c);
                else if (c is Behaviour b && b.m_enableCalled) { b.m_enableCalled = false; Send(b, Msg.OnDisable); }
            }
            foreach (var ch in go.transform.m_children.ToArray()) if (ch.m_gameObject.m_activeSelf) ActiveChanged(ch.m_gameObject, now);
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_destroyed || b.m_gameObject == null || !b.m_gameObject.Running) return;
            if (b.m_Enabled) Wake(b);
            else if (b.m_enableCalled) { b.m_enableCalled = false; Send(b, Msg.OnDisable); }
        }
        internal static IEnumerable<Component> Down(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (var c in go.m_components.ToArray()) if (!c.m_destroyed) yield return c;
            foreach (var ch in go.transform.m_children.ToArray())
                if (includeInactive || ch.m_gameObject.m_activeSelf) foreach (var c in Down(ch.m_gameObject, includeInactive)) yield return c;
        }

        // ---- destruction ----
        internal static void Later(Object obj, float t) => s_later.Add((obj, Time.timeAsDouble + (double)(decimal)t));
        private static void RunLater()
        {
            foreach (var e in s_later.ToArray()) if (e.due <= Time.timeAsDouble + 1E-6) { s_later.Remove(e); Object.Destroy(e.obj); }
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj.m_dying || obj is Transform) return;
            obj.m_dying = true;
            if (obj is GameObject go)
            {
                if (go.Running) ActiveChanged(go, false);
                Kill(go);
                var t = go.transform; t.m_parent?.m_children.Remove(t); t.m_parent = null;
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.m_enableCalled) { b.m_enableCalled = false; Send(b, Msg.OnDisable); }
                if (c.m_awoken) Send(c, Msg.OnDestroy);
                c.m_destroyed = true; c.m_gameObject?.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }
        private static void Kill(GameObject go)
        {
            go.m_dying = true;
            foreach (var c in go.m_components.ToArray()) if (c.m_awoken && !c.m_destroyed && !c.m_dying) { c.m_dying = true; Send(c, Msg.OnDestroy); }
            foreach (var ch in go.transform.m_children.ToArray()) Kill(ch.m_gameObject);
            foreach (var c in go.m_components) c.m_destroyed = true;
            go.m_destroyed = true; s_objects.Remove(go);
        }

        // ---- finding ----
        internal static List<T> Find<T>(Type type, bool includeInactive) where T : Object
        {
            var l = new List<T>();
            foreach (var go in s_objects.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { l.Add((T)(Object)go); continue; }
                foreach (var c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) l.Add((T)(Object)c);
            }
            return l;
        }

        // ---- invokes ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate) => s_invokes.Add(new Invoke { Owner = owner, Method = method, Due = Time.timeAsDouble + (double)(decimal)time, Rate = rate });
        internal static void CancelInvoke(MonoBehaviour owner, string method) => s_invokes.RemoveAll(i => i.Owner == (object)owner && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => s_invokes.Exists(i => i.Owner == (object)owner && (method == null || i.Method == method));
        private static void RunInvokes()
        {
            foreach (var inv in s_invokes.ToArray())
            {
                int n = 0;
                while (inv.Due <= Time.timeAsDouble + 1E-6 && n++ < 1000)
                {
                    if (inv.Owner.m_destroyed || !s_invokes.Contains(inv)) { s_invokes.Remove(inv); break; }
                    if (inv.Rate < 0f) s_invokes.Remove(inv); else inv.Due += inv.Rate > 0f ? (double)(decimal)inv.Rate : double.MaxValue;
                    var m = FindMethod(inv.Owner.GetType(), inv.Method);
                    if (m == null) { Debug.LogError("Trying to Invoke method: " + inv.Owner.GetType().Name + "." + inv.Method + " couldn't be called."); break; }
                    Call(inv.Owner, m);
                    if (inv.Rate <= 0f) break;
                }
                if (inv.Rate == 0f && inv.Due == double.MaxValue) inv.Due = Time.timeAsDouble + 1E-9;
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.m_gameObject.Running) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
            var c = new Coroutine(owner, routine);
            s_routines.Add(c); Step(c);
            return c;
        }
        internal static void StopRoutine(MonoBehaviour owner, Coroutine c, IEnumerator e)
        {
            foreach (var r in s_routines.ToArray())
                if (r.m_owner == (object)owner && (c == null && e == null || r == c || r.m_root == e)) { r.m_done = true; s_routines.Remove(r); }
        }
        private static void Step(Coroutine c)
        {
            while (c.m_stack.Count > 0)
            {
                var top = c.m_stack.Peek(); bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!moved) { c.m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.m_stack.Push(nested); continue; }
                c.m_wait = y; c.m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) c.m_until = Time.timeAsDouble + (double)(decimal)w.m_Seconds;
                return;
            }
            c.m_done = true; s_routines.Remove(c);
        }
        private static void RunRoutines(bool endOfFrame)
        {
            foreach (var c in s_routines.ToArray())
            {
                if (c.m_done) continue;
                if (c.m_owner.m_destroyed || !c.m_owner.m_gameObject.Running) { c.m_done = true; s_routines.Remove(c); continue; }
                var w = c.m_wait; bool ready;
                if (w is WaitForEndOfFrame) ready = endOfFrame;
                else if (endOfFrame) ready = false;
                else if (w is WaitForSeconds) ready = Time.timeAsDouble + 1E-6 >= c.m_until;
                else if (w is CustomYieldInstruction cy) ready = c.m_waitFrame < Time.frameCount && !cy.keepWaiting;
                else if (w is Coroutine other) ready = other.m_done;
                else ready = c.m_waitFrame < Time.frameCount;
                if (ready) Step(c);
            }
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            if (t == null) return local;
            var m = t.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        // ---- instantiation ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcGo == null) return original.CloneAsset();
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var root = CloneTree(srcGo, map, pairs);
            root.m_name = srcGo.m_name + "(Clone)";
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            var rt = root.transform; var st = srcGo.transform;
            if (parent != null)
            {
                rt.m_parent = parent; parent.m_children.Add(rt);
                if (worldStays && position == null) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            if (position != null) { rt.position = position.Value; rt.rotation = rotation.Value; }
            if (root.Running) ActiveChanged(root, true);
            return map[original];
        }
        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var st = src.transform;
            var go = new GameObject(src.m_name, st is RectTransform) { m_activeSelf = src.m_activeSelf, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, m_blank = src.m_blank };
            var t = go.transform;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            map[src] = go; map[st] = t;
            if (st is RectTransform) pairs.Add((st, t));
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var type = c.GetType(); Component d;
                try { d = (Component)Activator.CreateInstance(type, true); } catch (MissingMethodException) { d = (Component)RuntimeHelpers.GetUninitializedObject(type); }
                d.m_gameObject = go; go.m_components.Add(d); map[c] = d; pairs.Add((c, d));
            }
            foreach (var ch in st.m_children)
            {
                var cg = CloneTree(ch.m_gameObject, map, pairs);
                cg.transform.m_parent = t; t.m_children.Add(cg.transform);
            }
            return go;
        }
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var fs)) return fs;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Copyable(f.FieldType)) l.Add(f);
            return s_fields[type] = l.ToArray();
        }
        private static bool Copyable(Type t)
        {
            // Every value type passes, including structs without Serializable and nullables, which
            // Unity's Instantiate would not copy.
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0]);
            // Interface and abstract fields count as copyable here, and Remap hands back unchanged
            // any value that is not a Unity Object, array, List or serializable class, so the
            // clone can share it with the original; Unity does not copy plain interface- or
            // abstract-typed fields.
            return t.IsSerializable || t.IsInterface || t.IsAbstract || t.Assembly == typeof(Object).Assembly;
        }
        private static object Remap(object v, Dictionary<Object, Object> map, int depth = 0)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (depth > 10) return v;
            if (v is Array a) { var n = (Array)a.Clone(); for (int i = 0; i < n.Length; i++) n.SetValue(Remap(n.GetValue(i), map, depth + 1), i); return n; }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            { var n = (IList)Activator.CreateInstance(type); foreach (var e in (IList)v) n.Add(Remap(e, map, depth + 1)); return n; }
            if (type.IsClass && type.IsSerializable)
            {
                object d; try { d = Activator.CreateInstance(type, true); } catch (MissingMethodException) { d = RuntimeHelpers.GetUninitializedObject(type); }
                foreach (var f in Fields(type)) f.SetValue(d, Remap(f.GetValue(v), map, depth + 1));
                return d;
            }
            return v;
        }
        private static void CopyFields(Component s, Component d, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(s.GetType())) f.SetValue(d, Remap(f.GetValue(s), map));
        }
    }
}
