// Stand-in for the game's cameras (game assembly, namespace CameraUtils): the split-screen camera manager and the
// orbital camera's input binding.
using UnityEngine;

namespace CameraUtils
{
    public class CameraManager : MonoBehaviour
    {
        public static CameraManager instance;
        public Camera playerCamera1, playerCamera2, playerCamera3, playerCamera4;
        void Awake() { instance = this; }

        /// <summary>The local player's camera and its index among the split-screen cameras (null, -1 when none).</summary>
        public static (Camera, int) GetCamerasFromIndex(int localIndex)
        {
            if (!instance) return (null, -1);
            var camera = localIndex switch { 0 => instance.playerCamera1, 1 => instance.playerCamera2, 2 => instance.playerCamera3, 3 => instance.playerCamera4, _ => null };
            return camera ? (camera, localIndex) : (null, -1);
        }
    }

    /// <summary>Feeds look and zoom input to the orbital camera that follows a car.</summary>
    public class CinemachineOrbitalInputBind : MonoBehaviour
    {
        public float zoomSpeed = 1f, minDistance = 4f, maxDistance = 20f, distance = 10f;
        public Vector2 rotation;
        float _zoomInput;
        Vector2 _rotationInput;

        public void Zoom(float value) => _zoomInput = value;
        public void RotateX(float value) => _rotationInput.x = value;
        public void RotateY(float value) => _rotationInput.y = value;
        /// <summary>Mouse look: the pointer's movement turns the camera.</summary>
        public void HandleMouseOrbitalInputs(Vector2 delta) { RotateX(delta.x); RotateY(delta.y); }
        void ClearRotation() => _rotationInput = Vector2.zero;

        void Update()
        {
            distance = Mathf.Clamp(distance - _zoomInput * zoomSpeed, minDistance, maxDistance);
            rotation += _rotationInput * Time.deltaTime;
            _zoomInput = 0f;
            ClearRotation();
        }
    }
}
