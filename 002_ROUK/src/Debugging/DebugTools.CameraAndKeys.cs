/*
 * Debug helpers that read director cards, keybinds and ground height, and supply a fixed camera.
 * The camera provider stays at a set point, turns toward the rig target, and blocks user look,
 * control and HUD. Keybind text pairs each mod keybind with the keys and mouse elements a profile
 * maps to it.
 */
using System;
using System.Linq;
using BepInEx;
using Rebindables;
using ROUK.Common;
using ROUK.Weapons;
using RoR2;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace ROUK.Debugging
{
    partial class DebugTools : MonoBehaviour
    {
        internal static string CardNames(DirectorCardCategorySelection d) => string.Join(",",
            d.categories.SelectMany(c => c.cards).Select(c => c.spawnCard ? c.spawnCard.name : "?"));

        private class CutsceneCam : ICameraStateProvider
        {
            public Vector3 at;

            public void GetCameraState(CameraRigController rig, ref CameraState state)
            {
                state.position = at;
                // With no target it looks along world forward from at.
                state.rotation = Quaternion.LookRotation((rig.target ? rig.target.transform.position : at + Vector3.forward) - at);
            }

            public bool IsUserLookAllowed(CameraRigController rig) => false;
            public bool IsUserControlAllowed(CameraRigController rig) => false;
            public bool IsHudAllowed(CameraRigController rig) => false;
        }

        internal static Vector3 HoverAt(Vector3 p)
        {
            var from = p + Vector3.up * 30f;
            // The ray starts 30 units above p and runs 80, so it finds ground up to 50 below p; if
            // nothing is hit, p is returned unchanged. For example, with p.y = 10 and ground at 2,
            // the result is y = 2.5.
            if (!Physics.Raycast(from, Vector3.down, out var hit, 80f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) return p;
            return hit.point + Vector3.up * 0.5f;
        }

        internal static Vector3 PerchAt(Vector3 p)
        {
            var from = p + Vector3.up * 30f;
            // Same probe as HoverAt: ground hit lifted 0.5 units, otherwise p.
            return Physics.Raycast(from, Vector3.down, out var hit, 80f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * 0.5f : p;
        }

        internal static string BoundKeys(UserProfile p, Rebindables.ModKeybind k)
        {
            int id = UltrakillKeyImport.IdOf(k);
            // Keyboard entries with KeyCode.None are skipped.
            var keys = p.keyboardMap.AllMaps.Where(x => x.actionId == id && x.keyCode != KeyCode.None).Select(x => x.keyCode.ToString());
            // Mouse entries with element id 0 are skipped.
            var mouse = p.mouseMap.AllMaps.Where(x => x.actionId == id && x.elementIdentifierId != 0).Select(x => "mouse" + x.elementIdentifierId);
            // Returns an empty string if nothing is bound.
            return string.Join("+", keys.Concat(mouse));
        }

        internal static string DescribeKeybinds(Func<Rebindables.ModKeybind, string> f) => string.Join(", ",
            V1Keybinds.All.Select(k => k.DisplayToken.Replace("ROUK_KEY_", "") + "=" + f(k)));
    }
}
