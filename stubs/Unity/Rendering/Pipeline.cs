// Stand-in for the Unity engine: the render pipeline side (GraphicsSettings, RenderPipelineManager,
// ScriptableRenderContext, CommandBuffer, volumes and the URP overrides the game touches, the URP
// camera data) and FrameTimingManager. Plain: no pipeline runs, so no camera is rendered, the volume
// manager is not initialised and no GPU timings exist; volumes and overrides keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime, gpuFrameTime;
        public ulong frameStartTimestamp;
    }

    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        /// <summary>
        /// Always returns 0 and leaves timings untouched in this stub; Unity copies up to numFrames
        /// captured timings into the array and returns how many it wrote.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultParticleMaterial => null;
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Null here, as if the built-in pipeline were active, though URP types are present; Unity
        /// gives the assigned pipeline asset.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Never raised in this stub; Unity raises it before each camera is rendered under a
        /// scriptable pipeline.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }

    public class CommandBuffer
    {
        public void SetGlobalVector(string name, Vector4 value) { }
    }

    public static class CommandBufferPool
    {
        public static CommandBuffer Get(string name) => new CommandBuffer();
        public static void Release(CommandBuffer buffer) { }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public virtual T value { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = max > min ? Mathf.Clamp(value, min, max) : value; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal void SetAllOverrides(bool state)
        {
            foreach (var f in GetType().GetFields())
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (components.Exists(c => c.GetType() == type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.SetAllOverrides(overrides);
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        [Range(0f, 1f)] public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeStack
    {
        /// <summary>
        /// Gives null for every type here; Unity returns the stack's blended component of that
        /// type.
        /// </summary>
        public VolumeComponent GetComponent(Type type) => null;
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public bool isInitialized => false;
        public Type[] baseComponentTypeArray => Array.Empty<Type>();
        public VolumeStack stack { get; } = new VolumeStack();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public LayerMask volumeLayerMask = 1;
        public AntialiasingMode antialiasing;
        public AntialiasingQuality antialiasingQuality = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        // The camera's URP data component, added on first use as the pipeline does.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
