/*
 * When the game finishes loading, reads a "dump" file from the configured debug screenshot
 * directory. Each non-blank line is a prefab path: lines starting "Prefabs/" load through legacy
 * resources, and all others load as Addressables keys. Dump writes each prefab's transform tree
 * and components, including the serialized fields of RoR2 and EntityStates components, and follows
 * GameObject references one level deep. Each prefab is logged as one block, then the game quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using RoR2;
using ROUK.Common;
using UnityEngine;

namespace ROUK.Debugging
{
    /// <summary>
    /// Development aid: if a "dump" file exists in the debug screenshot directory, logs the
    /// node tree and component fields of every prefab listed in it, then quits the game.
    /// </summary>
    internal static class PrefabDump
    {
        public static void Init()
        {
            RoR2Application.onLoad += () =>
            {
                string path;
                // If the config value is null, Path.Combine throws and the dump is skipped
                // silently.
                try { path = Path.Combine(V1Config.DebugScreenshotDir.Value, "dump"); }
                catch { return; }
                if (!File.Exists(path)) return;
                foreach (var name in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var go = name.StartsWith("Prefabs/") ? LegacyResourcesAPI.Load<GameObject>(name.Trim())
                        : V1Assets.Load<GameObject>(name.Trim());
                    var sb = new StringBuilder("DUMP " + name + "\n");
                    // A refDepth of 0 lets Dump follow referenced prefabs. Legacy "Prefabs/"
                    // entries start at 1, which turns that off, unless the name contains "Ghost".
                    if (go) Dump(go.transform, sb, 0, name.Contains("Ghost") || !name.StartsWith("Prefabs/") ? 0 : 1);
                    else sb.Append("  (not found)\n");
                    Plugin.Log.LogInfo(sb.ToString());
                }
                Plugin.Log.LogInfo("dump done");
                // Quitting right after the dump makes each launch with the file present a single
                // dump run.
                Application.Quit();
            };
        }

        private static void Dump(Transform t, StringBuilder sb, int depth, int refDepth)
        {
            string pad = new string(' ', depth * 2);
            sb.Append($"{pad}[{t.name}] pos={t.localPosition} rot={t.localEulerAngles} scale={t.localScale} active={t.gameObject.activeSelf}\n");
            foreach (var c in t.GetComponents<Component>())
            {
                // A missing script gives a null component entry, so it is skipped; the Transform
                // is skipped because its values are already on the node line.
                if (!c || c is Transform) continue;
                sb.Append($"{pad}  <{c.GetType().Name}>");
                // RoR2 and EntityStates components only; everything else is noise.
                if (c.GetType().Namespace != null && (c.GetType().Namespace.StartsWith("RoR2")
                    || c.GetType().Namespace.StartsWith("EntityStates")))
                {
                    // Walks up the type hierarchy to MonoBehaviour. DeclaredOnly lists each
                    // inherited field exactly once, at the level that declares it.
                    for (Type ct = c.GetType(); ct != null && ct != typeof(MonoBehaviour); ct = ct.BaseType)
                        foreach (var f in ct.GetFields(System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.DeclaredOnly))
                        {
                            // Only fields that Unity would serialize are shown: public fields, or
                            // fields marked SerializeField.
                            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                            object v; try { v = f.GetValue(c); } catch { continue; }
                            // Unity objects print their name, or "null" if destroyed. Non-string
                            // lists print only their count, for example "[3]", to keep lines
                            // short.
                            string s = v is UnityEngine.Object uo
                                ? (uo ? uo.name : "null")
                                : (v is System.Collections.IList li && !(v is string)
                                    ? $"[{li.Count}]" : v?.ToString() ?? "null");
                            sb.Append($" {f.Name}={s};");
                            // One level of nesting for GameObject references (skip scene objects).
                            if (refDepth == 0 && v is GameObject go && go && !go.scene.IsValid())
                            {
                                sb.Append("\n");
                                // The nested tree is indented three levels and passes refDepth 1,
                                // so it does not follow references further. Prefab assets have no
                                // valid scene, which is how scene objects are left out.
                                Dump(go.transform, sb, depth + 3, 1);
                                // Restores the padding so the remaining fields continue on a fresh
                                // indented line.
                                sb.Append($"{pad}   ");
                            }
                        }
                }
                // AudioSource: name of its clip.
                if (c is AudioSource aus) sb.Append($" clip={(aus.clip ? aus.clip.name : "null")}");
                sb.Append("\n");
            }
            // Children are dumped only below depth 6, so nodes at depth 6 are printed but their
            // children are not. The limit counts absolute depth, so nested reference trees reach
            // it sooner.
            if (depth < 6)
                foreach (Transform tr in t) Dump(tr, sb, depth + 1, refDepth);
        }
    }
}
