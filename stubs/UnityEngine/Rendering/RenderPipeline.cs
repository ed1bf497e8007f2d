// Stand-in for UnityEngine.Rendering.RenderPipelineManager and ScriptableRenderContext (Unity is not
// available here): each frame the player takes the enabled cameras in depth order and raises the
// pipeline's camera events around each camera's (empty) render.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;

        /// <summary>Called by the player once a frame, after LateUpdate.</summary>
        internal static void RenderFrame()
        {
            Camera[] cameras = Camera.RenderOrder();
            var context = new ScriptableRenderContext();
            beginFrameRendering?.Invoke(context, cameras);
            foreach (Camera camera in cameras)
            {
                if (!Object.IsAlive(camera))
                    continue;
                beginCameraRendering?.Invoke(context, camera);
                camera.Render();
                endCameraRendering?.Invoke(context, camera);
            }

            endFrameRendering?.Invoke(context, cameras);
        }
    }
}
