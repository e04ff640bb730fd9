using UnityEngine;
using Photon.Pun;

namespace SunMirror;

/// <summary>
/// Бот-зритель: каждый кадр в LateUpdate сбрасывает ввод и цель бота, оставляя его на месте,
/// и поворачивает его лицом к локальному персонажу.
/// </summary>
internal sealed class SunMirrorDummy : MonoBehaviour
{
    private Bot _bot;
    /// <summary>
    /// Also searches children, because the Bot component may sit below the object this is attached
    /// to.
    /// </summary>
    private void Awake() => _bot = GetComponent<Bot>() ?? GetComponentInChildren<Bot>();
    /// <summary>
    /// Runs in LateUpdate so these writes come after the bot's own Update and override it every
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        if (_bot == null) return;

        Character me = Character.localCharacter;
        if (me == null) return;

        _bot.MovementInput = Vector2.zero;   // не подбегать
        _bot.IsSprinting = false;
        _bot.TargetCharacter = null;
        // Aiming the target at its own centre keeps the bot from walking anywhere.
        _bot.targetPos_Set = _bot.Center;

        Vector3 look = me.Center - _bot.Center;
        // Flattened so the bot turns only around the vertical axis and does not tilt toward height
        // differences.
        look.y = 0f;
        // Skipped when the two are nearly on top of each other, because normalizing a near-zero
        // vector gives no usable direction.
        if (look.sqrMagnitude > 0.0001f) _bot.LookDirection = look.normalized;
    }
}
