// Stand-in for UnityEngine: scene management, UnityEvent and NavMesh. Plain state; the NavMesh finds nothing.
using System;
using System.Collections.Generic;
namespace UnityEngine.SceneManagement { public partial class SceneManager { } }
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract partial class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }
    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public override void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }
    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public override void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToArray()) c(arg0); }
    }
}
namespace UnityEngine.AI
{
    public partial struct NavMeshHit { public Vector3 position { get; set; } }
    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }
    public partial struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentHeight { get; set; }
        public float agentRadius { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
    }
    public partial class NavMeshData : Object { }
    public partial struct NavMeshDataInstance { public bool valid => false; }
    public static partial class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) { hit = default; return false; }
        /// <summary>
        /// Reports no agent types, while Unity counts the project's NavMesh agent types, Humanoid
        /// included.
        /// </summary>
        public static int GetSettingsCount() => 0;
    }
}
