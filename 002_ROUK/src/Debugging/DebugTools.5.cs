/*
 * Logs debug dumps of prefabs. PrefabDump.Init registers a callback that runs once the game has
 * loaded: it reads prefab names from a file, resolves each one, prints each prefab as a text tree
 * built by the recursive Dump, and then quits. Dump appends every line of one prefab, including
 * expanded references and children, to a single shared StringBuilder, so each prefab becomes one
 * log entry. The DebugTools part shown here adds no members.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ROUK.Debugging
{
    internal partial class DebugTools : MonoBehaviour
    {
    }

    internal static class PrefabDump
    {
        /// <summary>When the game has loaded, reads the file "dump" in the debug
        /// screenshot folder: for each non-empty line (a "Prefabs/..." path loaded
        /// through the legacy resources, otherwise a name from V1's assets) logs the
        /// hierarchy of the prefab (local transforms plus the public/serialized fields
        /// of every RoR2 and EntityStates component), then quits the game.
        /// Does nothing if the file is missing.</summary>
        public static void Init()
        {
            RoR2Application.onLoad += () =>
            {
                string ls;
                // Reading the config value or combining the path can throw, for example on an
                // invalid path, and any such failure is handled like a missing file.
                try
                {
                    ls = Path.Combine(V1Config.DebugScreenshotDir.Value, "dump");
                    if (!File.Exists(ls)) return;
                }
                catch { return; }

                foreach (var d in File.ReadAllLines(ls))
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    var go = d.StartsWith("Prefabs/")
                        ? LegacyResourcesAPI.Load<GameObject>(d.Trim())
                        : Common.V1Assets.Load<GameObject>(d.Trim());
                    var sb = new System.Text.StringBuilder($"DUMP {d}\n");
                    // Ghost prefabs and V1 asset names start at refDepth 0, so the prefabs they
                    // reference are expanded one level. Other game prefabs start at 1 and never
                    // expand references. For example, "Prefabs/X/FooGhost" gives 0 and
                    // "Prefabs/X/Foo" gives 1.
                    if (go) Dump(go.transform, sb, 0, d.Contains("Ghost") || !d.StartsWith("Prefabs/") ? 0 : 1);
                    else sb.Append("  (not found)\n");
                    Plugin.Log.LogInfo(sb.ToString());
                }
                Plugin.Log.LogInfo("dump done");
                // The game exits only after every line of the file has been logged, so a dump run
                // never continues into normal play.
                Application.Quit();
            };
        }

        // refDepth 0 expands referenced prefab GameObjects (not in a scene) in place;
        // those expansions run with refDepth 1, so they don't expand further
        private static void Dump(Transform t, System.Text.StringBuilder sb, int depth, int refDepth)
        {
            string ind = new string(' ', depth * 2);
            sb.Append($"{ind}[{t.name}] pos={t.localPosition} rot={t.localEulerAngles} scale={t.localScale} active={t.gameObject.activeSelf}\n");
            foreach (var c in t.GetComponents<Component>())
            {
                // Missing scripts appear as null components and are skipped. The Transform is
                // skipped because its values are already on the header line.
                if (!c || c is Transform) continue;
                sb.Append(ind + "  <" + c.GetType().Name + ">");
                if (c.GetType().Namespace != null
                    && (c.GetType().Namespace.StartsWith("RoR2") || c.GetType().Namespace.StartsWith("EntityStates")))
                {
                    // The walk up the base types uses DeclaredOnly, so each inherited field is
                    // listed once, under the type that declares it. It stops at MonoBehaviour,
                    // which leaves Unity's own base fields out.
                    for (Type ty = c.GetType(); ty != null && ty != typeof(MonoBehaviour); ty = ty.BaseType)
                    {
                        foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public
                            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            // Only the fields Unity would serialize are printed: public fields, or
                            // fields marked SerializeField.
                            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                            object v;
                            try { v = f.GetValue(c); } catch { continue; }
                            // Unity objects print their name, and a destroyed one prints "null"
                            // through Unity's overloaded bool check. Lists and arrays print only
                            // their count.
                            string s = v is UnityEngine.Object o ? (o ? o.name : "null")
                                     : v is System.Collections.IList l && !(v is string) ? $"[{l.Count}]" : v?.ToString() ?? "null";
                            sb.Append($" {f.Name}={s};");
                            // expand referenced GameObjects, but only one shared hierarchy level
                            if (refDepth == 0 && v is GameObject go && go && !go.scene.IsValid())
                            {
                                sb.Append("\n");
                                // The expansion is indented by depth+3 so it sits under the field
                                // line. The indentation is written again afterwards so that later
                                // fields of the same component line up.
                                Dump(go.transform, sb, depth + 3, 1);
                                sb.Append(ind + "   ");
                            }
                        }
                    }
                }
                else if (c is AudioSource au) sb.Append($" clip={(au.clip ? au.clip.name : "null")}");
                sb.Append("\n");
            }
            // Recursion into children stops at depth 6. Expanded references start three levels
            // deeper, so they reach this limit sooner.
            if (depth < 6)
                foreach (Transform child in t) Dump(child, sb, depth + 1, refDepth);
        }
    }
}
