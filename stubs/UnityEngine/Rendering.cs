// Stand-in for the Unity engine's scriptable render pipeline and HDRP: the render events are raised
// by Time.RunFrame; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering {
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        internal static void Render(List<Camera> cameras) {
            foreach (Camera camera in cameras) beginCameraRendering?.Invoke(default, camera);
            endContextRendering?.Invoke(default, cameras);
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition {
    public static class HDMaterial {
        // The renderer is not rebuilt, so there are no keywords or passes to set up.
        public static bool ValidateMaterial(Material material) => material && material.shader;
    }
}
