// Stand-in for the engine's resource lookups (UnityEngine.Resources): every loaded object can be
// found by kind; a built-in asset is a plain object of its kind.
using System;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLoaded().OfType<T>().ToArray();

        // The engine's built-in assets (e.g. the "Arial.ttf" font): a plain object of the kind, made once.
        static readonly System.Collections.Generic.Dictionary<(Type, string), Object> s_Builtin = new System.Collections.Generic.Dictionary<(Type, string), Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        static Object GetBuiltinResource(Type type, string path)
        {
            if (s_Builtin.TryGetValue((type, path), out var o) && o) return o;
            if (type.IsAbstract) return null;
            o = (Object)Cloner.Create(type);
            o.name = System.IO.Path.GetFileNameWithoutExtension(path);
            s_Builtin[(type, path)] = o;
            return o;
        }
    }
}
