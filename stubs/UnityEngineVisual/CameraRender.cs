// Stand-in for the engine's rendering of one camera (UnityEngine.Camera.Render): the frame's camera
// callbacks in the engine's order - Camera.onPreCull, then the camera object's behaviours' OnPreCull and
// OnPreRender, then their OnPostRender and Camera.onPostRender - around a draw that draws nothing. The
// frame loop renders no camera; the host renders one by calling this.
namespace UnityEngine
{
    public partial class Camera
    {
        public void Render()
        {
            if (!enabled || !gameObject.activeInHierarchy) return;
            onPreCull?.Invoke(this);
            foreach (var mb in GetComponents<MonoBehaviour>()) if (mb && mb.enabled) Messages.Call(mb, "OnPreCull");
            foreach (var mb in GetComponents<MonoBehaviour>()) if (mb && mb.enabled) Messages.Call(mb, "OnPreRender");
            foreach (var mb in GetComponents<MonoBehaviour>()) if (mb && mb.enabled) Messages.Call(mb, "OnPostRender");
            onPostRender?.Invoke(this);
        }
    }
}
