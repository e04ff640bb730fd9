using UnityEngine;

namespace SunMirror;

// Keeps the sun sprite in front of the reflective surface it is parented to, as a
// camera-facing quad placed along the surface normal.
// `allowed`: whether this surface may show the sun at all.
internal sealed class Billboard : MonoBehaviour
{
    public bool allowed;
    private Renderer _r, _mirrorRend;
    public float frontOffset = 0.05f;

    private void Awake()
    {
        _r = GetComponent<Renderer>();
        if (transform.parent != null)
            _mirrorRend = transform.parent.GetComponent<Renderer>();
    }

    private void LateUpdate()
    {
        // Camera.main is used only when there is no plugin instance. A null camera or a missing
        // parent skips the frame and leaves the renderer state unchanged.
        var cam = Plugin.Instance != null ? Plugin.Instance.ActiveCamera() : Camera.main;
        if (cam == null || transform.parent == null) return;

        var parent = transform.parent;
        // The renderer's bounds centre follows the visible surface even when the parent's pivot is
        // off-centre. Without a renderer, the parent position is used.
        Vector3 center = _mirrorRend != null ? _mirrorRend.bounds.center : parent.position;

        // Surface normal, oriented to point away from the local character (or the camera
        // when there is no local character).
        Character c = Character.localCharacter;
        Vector3 eye = c != null ? c.transform.position : cam.transform.position;
        Vector3 n = parent.forward;
        // After this flip, n never points back toward the eye.
        if (Vector3.Dot(n, center - eye) < 0f) n = -n;

        // Positive when the camera is on the side the normal points to.
        float cameraInFront = Vector3.Dot(cam.transform.position - center, n);

        bool maskHide = Plugin.Instance != null && Plugin.Instance.DebugLayerHidesGlint;

        bool show = allowed && !maskHide && cameraInFront > 0f;

        // Assigns enabled only when it differs, so an unchanged state is not written every frame.
        if (_r != null && _r.enabled != show) _r.enabled = show;
        if (!show) return;

        // Sits frontOffset along n from the centre, for example 0.05 units.
        transform.position = center + n * frontOffset;
        transform.rotation = Quaternion.LookRotation(
            transform.position - cam.transform.position, cam.transform.up);
    }
}
