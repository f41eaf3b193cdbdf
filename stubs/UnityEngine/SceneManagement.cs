// Stand-in for the engine's scenes (UnityEngine.SceneManagement): one active scene at a time; loading
// another destroys the scene's root objects but those kept with DontDestroyOnLoad, then raises the
// events. The game's scenes have no content here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        public int handle => m_Handle;
        public string name => m_Name ?? "";
        public string path => m_Handle == 0 ? "" : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => m_Handle > 0 ? m_Handle - 1 : -1;
        public bool isLoaded => IsValid();
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var me = this;
            return GameObject.SceneObjects().Where(g => g.transform.parent == null && g.scene == me).ToArray();
        }
        public int rootCount => GetRootGameObjects().Length;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        static int s_NextHandle = 2;
        static readonly Dictionary<string, int> s_Handles = new Dictionary<string, int>();
        static Scene s_Active = new Scene { m_Handle = 1, m_Name = "splash" };
        internal static readonly Scene DontDestroyScene = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad" };
        static string s_Pending;

        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => s_Handles.Count + 1;
        public static Scene GetActiveScene() => s_Active;
        public static Scene GetSceneByName(string name) => s_Active.name == name ? s_Active : default;
        public static Scene GetSceneAt(int index) => index == 0 ? s_Active : default;
        public static bool SetActiveScene(Scene scene) => scene == s_Active;

        // Loads at the end of the current frame (at once between frames), as the engine does.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (Engine.InFrame) s_Pending = sceneName; else Load(sceneName);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }
        internal static void RunPendingLoad()
        {
            if (s_Pending == null) return;
            var n = s_Pending; s_Pending = null;
            Load(n);
        }

        static void Load(string sceneName)
        {
            var old = s_Active;
            foreach (var go in GameObject.SceneObjects().Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToArray())
                Object.DestroyNow(go);
            sceneUnloaded?.Invoke(old);
            if (!s_Handles.TryGetValue(sceneName, out int h)) s_Handles[sceneName] = h = s_NextHandle++;
            s_Active = new Scene { m_Handle = h, m_Name = sceneName };
            Time.s_LevelLoad = Time.s_Time;
            sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, s_Active);
        }
    }
}
