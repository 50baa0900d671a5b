// Stand-in for the UnityEngine object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform): plain state that runs the messages src/ relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class Object
    {
        private static int s_nextId;
        internal int m_id = NextId();
        internal static int NextId() => Interlocked.Increment(ref s_nextId);
        internal string m_name = "";
        internal bool m_destroyed, m_dying;
        /// <summary>
        /// The flags are only stored here and nothing in this stub acts on them, whereas Unity uses
        /// them to hide objects and to keep them from being saved or unloaded.
        /// </summary>
        public HideFlags hideFlags { get; set; }
        public string name { get => this is Component c ? (c.m_gameObject != null ? c.m_gameObject.m_name : "") : m_name; set { if (this is Component c) { if (c.m_gameObject != null) c.m_gameObject.m_name = value; } else m_name = value; } }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !Gone(o);
        public static bool operator ==(Object a, Object b) { bool an = Gone(a), bn = Gone(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Gone(obj)) return; if (t > 0f) StandInLoop.Later(obj, t); else StandInLoop.DestroyNow(obj); }
        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so assets and scene objects take the same
        /// path, unlike Unity, which refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj, 0f);
        /// <summary>
        /// This stub keeps no objects across scene loads; the body is empty, whereas Unity keeps
        /// the target and its hierarchy alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static Object Instantiate(Object original) => StandInLoop.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => StandInLoop.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => StandInLoop.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => StandInLoop.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => StandInLoop.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)StandInLoop.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandInLoop.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandInLoop.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandInLoop.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StandInLoop.Clone(original, parent, true, position, rotation);
        internal virtual Object CloneAsset() { var o = (Object)MemberwiseClone(); o.m_id = NextId(); o.m_name = m_name + "(Clone)"; return o; }

        public static T[] FindObjectsOfType<T>() where T : Object => StandInLoop.Find<T>(typeof(T), false).ToArray();
        public static Object[] FindObjectsOfType(Type type) => StandInLoop.Find<Object>(type, false).ToArray();
        /// <summary>
        /// sortMode is ignored in this stub, so results come back in the same order as
        /// FindObjectsOfType, unlike Unity, which sorts them by instance ID when asked for
        /// InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => StandInLoop.Find<T>(typeof(T), false).ToArray();
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// The stub only runs the type's constructor through Activator, so Awake and OnEnable are
        /// never sent. Unity sends both when it creates the instance. A type that is not a
        /// ScriptableObject makes the cast throw here, where Unity logs an error and returns null.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true, m_asset;
        // A blank model from an AssetBundle (no art is shipped): any named part the code asks for is there, as a blank child.
        internal bool m_blank;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { m_name = name; m_components.Add(new Transform { m_gameObject = this }); StandInLoop.s_objects.Add(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool rect) { m_name = name; m_components.Add(rect ? new RectTransform { m_gameObject = this } : new Transform { m_gameObject = this }); StandInLoop.s_objects.Add(this); }
        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any integer is accepted in this stub, unlike Unity, which rejects a layer outside 0 to
        /// 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as a tag, and CompareTag is a plain string comparison. Unity, by
        /// contrast, reports an error for a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy { get { for (var t = transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false; return !m_destroyed; } }
        internal bool Running => activeInHierarchy && !transform.root.m_gameObject.m_asset;
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = Running; m_activeSelf = value; bool now = Running;
            if (was != now) StandInLoop.ActiveChanged(this, now);
        }
        public static GameObject Find(string name)
        {
            foreach (var go in StandInLoop.s_objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0) { if (go.m_name == name) return go; continue; }
                var path = name.TrimStart('/'); var parts = path.Split('/');
                if (go.m_name != parts[parts.Length - 1]) continue;
                var t = go.transform; int i = parts.Length - 1;
                while (i > 0 && t.m_parent != null && t.m_parent.m_gameObject.m_name == parts[i - 1]) { t = t.m_parent; i--; }
                if (i == 0 && (!name.StartsWith("/") || t.m_parent == null)) return go;
            }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => StandInLoop.Add(this, componentType);
        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in m_components) if (c is T t && !c.m_destroyed) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>(); if (own != null) return own;
            foreach (var ch in transform.m_children) if (includeInactive || ch.m_gameObject.m_activeSelf) { var r = ch.m_gameObject.GetComponentInChildren<T>(includeInactive); if (r != null) return r; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); foreach (var c in StandInLoop.Down(this, includeInactive)) if (c is T t) results.Add(t); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_parent) { var go = t.m_gameObject; if (!includeInactive && !go.activeInHierarchy) continue; var r = go.GetComponent<T>(); if (r != null) return r; }
            return default;
        }
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.m_parent) { var go = t.m_gameObject; if (!includeInactive && !go.activeInHierarchy) continue; var r = go.GetComponent(type); if (r != null) return r; }
            return null;
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentInParent(type, includeInactive);
    }

    public partial class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        internal bool m_enableCalled;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; StandInLoop.EnabledChanged(this); } }
        public bool isActiveAndEnabled => m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        public void Invoke(string methodName, float time) => StandInLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandInLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => StandInLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => StandInLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => StandInLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => StandInLoop.IsInvoking(this, methodName);
        public Coroutine StartCoroutine(IEnumerator routine) => StandInLoop.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine routine) => StandInLoop.StopRoutine(this, routine, null);
        public void StopCoroutine(IEnumerator routine) => StandInLoop.StopRoutine(this, null, routine);
        public void StopAllCoroutines() => StandInLoop.StopRoutine(this, null, null);
    }

    public sealed partial class Coroutine
    {
        internal readonly IEnumerator m_root; internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait; internal int m_waitFrame; internal double m_until; internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_owner = owner; m_root = root; m_stack.Push(root); }
    }
    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction { private readonly Func<bool> m_p; public WaitUntil(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => !m_p(); }
    public sealed partial class WaitWhile : CustomYieldInstruction { private readonly Func<bool> m_p; public WaitWhile(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => m_p(); }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition; internal Quaternion m_localRotation = Quaternion.identity; internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent; internal readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
        public Vector3 position { get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) { var v = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p); return m_parent == null ? v : m_parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(m_localRotation) * (v - m_localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_children) if (c.m_gameObject.m_name == part) { next = c; break; }
                // On a blank model, a missing part is made up as a new blank child and returned.
                // Unity's Transform.Find returns null for a name that has no child. Because the
                // check is on this transform's own object, a child made under an asset hierarchy
                // is also taken out of the scene list and marked as an asset.
                if (next == null && t.m_gameObject.m_blank) { var child = new GameObject(part) { m_blank = true }; if (m_gameObject.m_asset) { StandInLoop.s_objects.Remove(child); child.m_asset = true; } child.transform.SetParent(t, false); next = child.transform; }
                if (next == null) return null; t = next;
            }
            return t;
        }
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (m_parent == null) return; var l = m_parent.m_children; l.Remove(this); l.Insert(Math.Max(0, Math.Min(index, l.Count)), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            var go = m_gameObject; bool was = go.Running;
            var pos = position; var rot = rotation; var scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p; p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = go.Running;
            if (was != now) StandInLoop.ActiveChanged(go, now);
        }
    }

    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 offsetMin { get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); set { var d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); } }
        public Vector2 offsetMax { get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); set { var d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); } }
        private Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect { get { var s = Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta; return new Rect(-s.x * m_Pivot.x, -s.y * m_Pivot.y, s.x, s.y); } }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var ps = ParentSize; var sd = m_SizeDelta;
            sd[i] = size - ps[i] * (m_AnchorMax[i] - m_AnchorMin[i]); m_SizeDelta = sd;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}
