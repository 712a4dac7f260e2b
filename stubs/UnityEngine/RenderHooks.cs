// Stand-in for the Unity engine's render pipeline hooks (UnityEngine.Rendering) and the High Definition
// Render Pipeline (UnityEngine.Rendering.HighDefinition): the events of each frame's rendering, the pipeline
// asset and the per-camera frame settings. Nothing is drawn.
// Stand-in only: RenderPipelineManager.RenderFrame() (internal), which the engine's frame calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// This stub has no endCameraRendering event, which Unity's RenderPipelineManager also
        /// raises after each camera.
        /// </summary>
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        // One frame's rendering: the enabled game cameras of active objects, with the pipeline's events around them.
        internal static void RenderFrame()
        {
            var cameras = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToList();
            if (cameras.Count == 0) return;
            var context = new ScriptableRenderContext();
            try
            {
                beginContextRendering?.Invoke(context, cameras);
                foreach (var camera in cameras) beginCameraRendering?.Invoke(context, camera);
                endContextRendering?.Invoke(context, cameras);
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; } = new HDRenderPipelineAsset { name = "HDRenderPipelineAsset" };
        /// <summary>
        /// Always the default asset in this stub; when the current quality level sets its own
        /// pipeline asset, Unity returns that one instead.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public struct BitArray128
    {
        ulong data1, data2;
        public bool this[uint index]
        {
            get => index < 64 ? (data1 & (1UL << (int)index)) != 0 : index < 128 && (data2 & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index >= 128) throw new IndexOutOfRangeException();
                if (index < 64) data1 = value ? data1 | (1UL << (int)index) : data1 & ~(1UL << (int)index);
                else data2 = value ? data2 | (1UL << (int)(index - 64)) : data2 & ~(1UL << (int)(index - 64));
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField { TransparentObjects = 3, TransparentPrepass = 8 }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;

        // The pipeline's default frame settings for cameras.
        internal static FrameSettings DefaultCamera()
        {
            var settings = new FrameSettings();
            settings.SetEnabled(FrameSettingsField.TransparentObjects, true);
            settings.SetEnabled(FrameSettingsField.TransparentPrepass, true);
            return settings;
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct RenderPipelineSettings
    {
        public bool supportTransparentDepthPrepass;
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        RenderPipelineSettings settings = new RenderPipelineSettings { supportTransparentDepthPrepass = true };
        public RenderPipelineSettings currentPlatformRenderPipelineSettings => settings;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings = FrameSettings.DefaultCamera();
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class HDCamera
    {
        static readonly ConditionalWeakTable<Camera, HDCamera> cameras = new ConditionalWeakTable<Camera, HDCamera>();
        readonly Camera camera;
        HDCamera(Camera camera) { this.camera = camera; }

        /// <summary>
        /// xrMultipassId is ignored in this stub, so each camera has a single HDCamera; HDRP keeps
        /// a separate one for each camera and XR pass.
        /// </summary>
        public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0) => cameras.GetValue(camera, c => new HDCamera(c));

        // The effective settings: the default for each field, or the camera's custom value where its
        // mask overrides it (the pipeline here supports every field).
        public FrameSettings frameSettings
        {
            get
            {
                var settings = FrameSettings.DefaultCamera();
                var data = camera ? camera.GetComponent<HDAdditionalCameraData>() : null;
                if (data && data.customRenderingSettings)
                    foreach (FrameSettingsField f in Enum.GetValues(typeof(FrameSettingsField)))
                        if (data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f])
                            settings.SetEnabled(f, data.renderingPathCustomFrameSettings.IsEnabled(f));
                return settings;
            }
        }
    }
}
