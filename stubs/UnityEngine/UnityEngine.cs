// Stand-in for UnityEngine: only the members src/ calls. Not Unity: plain state, real math.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public class AnimationEvent { }
    public enum AnimatorCullingMode { }
    public class AssetBundle { }
    public struct Bounds { }
    public class Camera { }
    public class CapsuleCollider { }
    public class Collider { }
    public struct Color { }
    public struct CombineInstance { }
    public class Component { }
    public class DefaultExecutionOrderAttribute : Attribute { }
    public class DisallowMultipleComponentAttribute : Attribute { }
    public class Font { }
    public class GameObject { }
    public enum KeyCode { }
    public class LODGroup { }
    public class Light { }
    public class LineRenderer { }
    public class Material { }
    public class MaterialPropertyBlock { }
    public struct Matrix4x4 { }
    public class Mesh { }
    public class MonoBehaviour { }
    public class ParticleSystem { }
    public enum PrimitiveType { }
    public struct Quaternion { }
    public struct Ray { }
    public struct RaycastHit { }
    public struct Rect { }
    public struct RectInt { }
    public class RectTransform { }
    public class Renderer { }
    public class Rigidbody { }
    public enum RigidbodyConstraints { }
    public class SerializeFieldAttribute : Attribute { }
    public class Shader { }
    public class SkinnedMeshRenderer { }
    public class Sprite { }
    public class Texture { }
    public class Texture2D { }
    public class Transform { }
    public struct Vector2 { }
    public struct Vector2Int { }
    public struct Vector3 { }
    public struct Vector3Int { }
    public struct Vector4 { }
}
namespace UnityEngine.SceneManagement { public class SceneManager { } }
namespace UnityEngine.Events { public class UnityEvent { } }
namespace UnityEngine.AI { public static class NavMesh { } }
