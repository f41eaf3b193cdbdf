using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.PostProcess;
using UnityEngine;
using UnityEngine.Rendering;

namespace ROUK.Visuals
{
    /// <summary>
    /// Outlines for the weapon seen in first person.
    ///
    /// RoR2's outline pass compares neighbouring depths against a fixed threshold, so
    /// a weapon held close to the camera is outlined all over. While a V1 body is seen
    /// in first person, the outline pass reads depth scaled by `depthScale`, and the
    /// real values are put back afterwards.
    ///
    /// The buffer, its texture and its material are private, so they are reached by
    /// reflection, and only when they are present.
    /// </summary>
    internal static class FirstPersonSobel
    {
        /// <summary>
        /// How much nearer depth is read in first person. _ZBufferParams is scaled
        /// for the outline pass and the uniform is put back for the rest.
        /// </summary>
        internal static float depthScale = 4f;
        static readonly int SobelTex = Shader.PropertyToID("_SobelTex");
        static readonly int ZBufferParams = Shader.PropertyToID("_ZBufferParams");

        static FieldInfo bufferField, textureField, materialField;

        public static void Init()
        {
            // If any field is missing, the hook is never added and RoR2's outlines stay as they
            // are.
            var t = typeof(SobelCommandBuffer);
            const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
            bufferField = t.GetField("sobelCommandBuffer", F);
            textureField = t.GetField("sobelInfoTex", F);
            materialField = t.GetField("sobelBufferMaterial", F);
            if (bufferField == null || textureField == null || materialField == null)
            {
                Plugin.Log.LogWarning("ROUK: first-person outlines unavailable (SobelCommandBuffer changed)");
                return;
            }

            // rebuilt after RoR2 has prepared the buffer for this camera
            On.RoR2.PostProcess.SobelCommandBuffer.OnPreRender += (orig, self) =>
            {
                // RoR2 fills its buffer first, and Rebuild then replaces what it wrote.
                orig(self);
                // A failure is logged and rendering goes on with whatever the buffer holds.
                try { Rebuild(self); }
                catch (Exception e) { Plugin.Log.LogWarning($"ROUK: first-person outlines: {e.Message}"); }
            };
        }

        static readonly Dictionary<SobelCommandBuffer, float> built = new Dictionary<SobelCommandBuffer, float>();
        static RenderTexture lastTexture;

        static void Rebuild(SobelCommandBuffer self)
        {
            var cam = self.GetComponent<Camera>();
            var buffer = bufferField.GetValue(self) as CommandBuffer;
            var sobelTex = textureField.GetValue(self) as RenderTexture;
            var material = materialField.GetValue(self) as Material;
            if (!cam || buffer == null || !sobelTex || !material) return;

            float scale = ShowsV1InFirstPerson(cam) ? depthScale : 1f;
            // The buffer is rebuilt only when the scale or the outline texture changed since the
            // last build.
            if (built.TryGetValue(self, out float prev) && Mathf.Approximately(prev, scale)
                && ReferenceEquals(lastTexture, sobelTex)) return;
            built[self] = scale;
            lastTexture = sobelTex;

            var target = new RenderTargetIdentifier(sobelTex);
            // Clear drops RoR2's own commands; the commands below redo its blit with the depth
            // swap around it.
            buffer.Clear();
            // Dividing all four components by scale multiplies the linear depth the shader derives
            // by scale: at 4, a point 2 units away reads as 8.
            var z = DepthParams(cam);

            // write as if the far plane were nearer...
            if (!Mathf.Approximately(scale, 1f)) buffer.SetGlobalVector(ZBufferParams, z / scale);
            buffer.Blit(new RenderTargetIdentifier(BuiltinRenderTextureType.ResolvedDepth), target, material);

            // ...put the real values back before anything else reads the depth buffer
            if (!Mathf.Approximately(scale, 1f)) buffer.SetGlobalVector(ZBufferParams, z);
            buffer.SetGlobalTexture(SobelTex, target);
            buffer.SetRenderTarget(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
        }

        /// <summary>_ZBufferParams for this camera.</summary>
        static Vector4 DepthParams(Camera camera)
        {
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            // This is Unity's layout: near 0.1 and far 1000 give (-9999, 10000, -9.999, 10), or
            // (9999, 1, 9.999, 0.001) with reversed Z.
            float x = SystemInfo.usesReversedZBuffer ? (-1f + far / near) : (1f - far / near);
            float y = SystemInfo.usesReversedZBuffer ? 1f : (far / near);
            return new Vector4(x, y, x / far, y / far);
        }

        /// <summary>Is `camera` RoR2's first-person pose for a V1 body right now?</summary>
        static bool ShowsV1InFirstPerson(Camera camera)
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                // The first rig drawing with this camera decides.
                if (!rig || rig.sceneCam != camera || !rig.target) continue;
                return rig.target.GetComponent<ROUK.Movement.V1Motor>() && V1ViewModel.IsFirstPerson(rig, rig.target);
            }
            return false;
        }
    }
}
