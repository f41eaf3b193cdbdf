// Stand-in for the game's legacy resource loading (RoR2.LegacyResourcesAPI): a path gives the host's
// object for it, else a plain object of the kind asked for.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        // The host's content by path, looked up first. Case is ignored, as the game's resources do.
        public static readonly Dictionary<string, UnityEngine.Object> registry = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        // Plain objects made for paths the host gave nothing for, so one path always gives one object.
        private static readonly Dictionary<string, UnityEngine.Object> made = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (path == null) return null;
            if (registry.TryGetValue(path, out var hosted) && hosted) return hosted as T;
            if (made.TryGetValue(path, out var old) && old && old is T known) return known;
            var obj = (Stubs.HostContent.Build(path, typeof(T)) ?? Make(typeof(T), System.IO.Path.GetFileName(path))) as T;
            if (obj) made[path] = obj;
            return obj;
        }

        private static UnityEngine.Object Make(Type type, string name)
        {
            // A made GameObject is an asset, as a loaded prefab is: outside the scene until cloned.
            if (type == typeof(GameObject) || type == typeof(UnityEngine.Object))
                return new GameObject(name) { isAsset = true };
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                var go = new GameObject(name) { isAsset = true };
                return type == typeof(Transform) ? go.transform : go.AddComponent(type);
            }
            if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
            var obj = (UnityEngine.Object)Activator.CreateInstance(type);
            obj.name = name;
            return obj;
        }
    }
}
