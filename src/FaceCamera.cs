using UnityEngine;

namespace SunMirror;

// Keeps the sun halo turned toward the plugin's active camera, or the main camera
// when the plugin is not available.
internal sealed class FaceCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        // A null camera skips the frame, keeping the last rotation.
        var cam = Plugin.Instance != null ? Plugin.Instance.ActiveCamera() : Camera.main;
        if (cam == null) return;
        // Sprite faces away from its +Z, so aim its back at the camera.
        transform.rotation = Quaternion.LookRotation(
            transform.position - cam.transform.position, cam.transform.up);
    }
}
