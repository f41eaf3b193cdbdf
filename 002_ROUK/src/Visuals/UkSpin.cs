using UnityEngine;

namespace ROUK.Visuals
{
    // Spins the object about its own z at a fixed rate.
    public class UkSpin : MonoBehaviour
    {
        public float degreesPerSecond = 360f;

        void Update()
        {
            // Scaled by frame time, so the default makes one turn per second.
            transform.Rotate(Vector3.forward, degreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
