using UnityEngine;

namespace StaffsOfFracturing.VFX;

/// <summary>
/// Applies one motion compensation to a shrapnel hierarchy for the configured projectile speed
/// multiplier.
/// </summary>
internal sealed class ShrapnelMotionVisuals : MonoBehaviour
{
    private bool applied;

    /// <summary>Idempotent; later calls cannot compensate the hierarchy twice.</summary>
    internal void Initialize(float speedMultiplier)
    {
        if (applied) return;
        // applied is set before compensating, so repeated calls never scale motion twice.
        // Multipliers of 1 or below leave the hierarchy unchanged.
        applied = true;
        if (speedMultiplier > 1f)
            VfxStyler.CompensateShrapnelMotion(gameObject, speedMultiplier);
    }

    private void Start()
    {
        var netView = GetComponent<ZNetView>();
        // Spawned copies without an explicit Initialize call fall back to the configured
        // multiplier once their network view is valid.
        if (!applied && netView && netView.IsValid())
            Initialize(Configuration.ModConfig.ShrapnelSpeedMultiplier.Value);
    }
}
