// Stand-in for UnityEngine.Rendering: command buffers keep nothing and draw nothing. Only the members src/ calls.
using System;
using System.Collections.Generic;
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }
    public partial struct RenderTargetIdentifier
    {
        private int m_id; private BuiltinRenderTextureType m_type;
        /// <summary>
        /// An int name ID leaves the type at None here, whereas Unity marks an identifier built
        /// from a name ID as a property name.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier { m_id = nameID };
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier { m_type = type };
    }
    public partial class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
