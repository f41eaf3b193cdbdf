// Stand-in for the game's outline pass (RoR2.PostProcess.SobelCommandBuffer) and its hook class
// On.RoR2.PostProcess.SobelCommandBuffer: before its camera renders, it readies its command buffer,
// outline texture and material (nothing is drawn).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2.PostProcess
{
    public partial class SobelCommandBuffer : MonoBehaviour
    {
        private CommandBuffer sobelCommandBuffer;
        private RenderTexture sobelInfoTex;
        private Material sobelBufferMaterial;

        private void OnPreRender() => global::On.RoR2.PostProcess.SobelCommandBuffer.Invoke_OnPreRender(this);

        internal void OnPreRender_Body()
        {
            if (sobelCommandBuffer == null) sobelCommandBuffer = new CommandBuffer { name = "Sobel Command Buffer" };
            if (!sobelBufferMaterial) sobelBufferMaterial = new Material(Shader.Find("Hopoo Games/Internal/SobelBuffer"));
            var cam = GetComponent<Camera>();
            int width = cam ? cam.pixelWidth : 1, height = cam ? cam.pixelHeight : 1;
            if (!sobelInfoTex || sobelInfoTex.width != width || sobelInfoTex.height != height)
                sobelInfoTex = new RenderTexture(width, height, 0, RenderTextureFormat.R8) { name = "Sobel Outline Information" };
        }
    }
}

namespace On.RoR2.PostProcess
{
    public static partial class SobelCommandBuffer
    {
        public delegate void orig_OnPreRender(global::RoR2.PostProcess.SobelCommandBuffer self);
        public delegate void hook_OnPreRender(orig_OnPreRender orig, global::RoR2.PostProcess.SobelCommandBuffer self);

        private static readonly List<hook_OnPreRender> hooks = new List<hook_OnPreRender>();
        public static event hook_OnPreRender OnPreRender { add => hooks.Add(value); remove => hooks.Remove(value); }

        internal static void Invoke_OnPreRender(global::RoR2.PostProcess.SobelCommandBuffer self)
        {
            orig_OnPreRender chain = HookChain.Build(hooks, (orig_OnPreRender)(s => s.OnPreRender_Body()), (hook, next) => s => hook(next, s));
            chain(self);
        }
    }
}
