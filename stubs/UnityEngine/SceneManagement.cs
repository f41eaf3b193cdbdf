// Stand-in for the engine's scenes (UnityEngine.SceneManagement): one active scene; objects outside
// every scene (host content, GameObject.isAsset) have an invalid scene. The game's scenes have no content here.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        public bool IsValid() => m_Handle != 0;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public override string ToString() => m_Name ?? "";
    }

    public static partial class SceneManager
    {
        static readonly Scene s_Active = new Scene { m_Handle = 1, m_Name = "title" };
        internal static readonly Scene DontDestroyScene = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad" };
        internal static Scene ActiveScene => s_Active;

        public static event UnityAction<Scene, Scene> activeSceneChanged;
    }
}
