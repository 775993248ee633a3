/*
 * Gives a body a one-off barrier on the host, then drains it faster for a short window. Grant
 * reuses or adds the component on the body, records the granted amount and the window, and adds
 * the barrier. FixedUpdate then subtracts an extra per-tick drain from ChamberKit until the window
 * runs out or the barrier reaches zero.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    /// <summary>Entering Rendezvous grants a barrier of 10% of the full barrier, with extra drain
    /// for 3s. Host-applied; the barrier is networked on its own.</summary>
    public sealed class ChamberTeleportBarrier : MonoBehaviour
    {
        private HealthComponent _health;
        private float _granted;
        private float _left;

        public static void Grant(CharacterBody body)
        {
            HealthComponent health = body ? body.healthComponent : null;
            if (!NetworkServer.active || !health || !health.alive) return;
            // A repeat grant reuses the existing component, replaces the amount and restarts the
            // window.
            ChamberTeleportBarrier barrier = body.GetComponent<ChamberTeleportBarrier>() ?? body.gameObject.AddComponent<ChamberTeleportBarrier>();
            barrier._health = health;
            barrier._granted = health.fullBarrier * ChamberKit.TeleportBarrierFraction;
            barrier._left = ChamberKit.TeleportBarrierTime;
            health.AddBarrier(barrier._granted);
        }

        private void FixedUpdate()
        {
            if (_left <= 0f || !_health || _health.barrier <= 0f) return;
            _left -= Time.fixedDeltaTime;
            float extra = ChamberKit.TeleportBarrierExtraDrain(_granted, _health.barrier, _health.fullBarrier) * Time.fixedDeltaTime;
            _health.Networkbarrier = Mathf.Max(0f, _health.barrier - extra);
        }
    }
}
