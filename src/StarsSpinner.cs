using UnityEngine;

namespace SunMirror;

// Spins the stars effect around the world up axis and destroys it after a fixed lifetime.
internal sealed class StarsSpinner : MonoBehaviour
{
    public float speed = 180f;
    public float lifetime = 5f;
    private float _t;

    private void Update()
    {
        transform.Rotate(Vector3.up, speed * Time.deltaTime, Space.World);
        _t += Time.deltaTime;
        // Timing uses scaled deltaTime, so pausing freezes it. Defaults give 900 degrees, about
        // 2.5 turns, before removal.
        if (_t >= lifetime) Object.Destroy(gameObject);
    }
}
