using UnityEngine;

namespace ROUK.Visuals
{
    // Keeps the object facing the camera, using the camera's up vector.
    public class UkFaceCamera : MonoBehaviour
    {
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (!cam)
                return;
            Vector3 forward = cam.transform.position - transform.position;
            // Skipped when the object sits on the camera, where the direction would be zero.
            if (forward.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.LookRotation(forward, cam.transform.up);
        }
    }
}
