// Stand-in for the game's health, death and global combat events (RoR2): HealthComponent, GlobalEventManager, TeleportHelper.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health = -1f;
        public float barrier;
        private float deathAge = -1f;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullBarrier => fullHealth;
        public bool alive => health > 0f;

        public float Networkbarrier
        {
            get { return barrier; }
            set { barrier = value; }
        }

        private void Awake()
        {
            if (health < 0f) health = fullHealth;
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Min(barrier + value, fullBarrier);
        }

        /// <summary>
        /// Unlike the game, which ignores this call with a warning when the server is not active,
        /// this stub applies damage on any side.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            // The game also reduces damage by the victim's armor and takes it from shield after
            // barrier; here armor and shield play no part, and only crit, barrier and NonLethal
            // change the amount.
            float damage = Mathf.Max(0f, damageInfo.damage);
            if (damageInfo.crit)
            {
                CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            }
            float fromBarrier = Mathf.Min(barrier, damage);
            barrier -= fromBarrier;
            float rest = damage - fromBarrier;
            if (damageInfo.damageType.Has(DamageType.NonLethal)) rest = Mathf.Min(rest, health - 1f);
            health = Mathf.Max(0f, health - Mathf.Max(0f, rest));
            if (health <= 0f) Die(new DamageReport(damageInfo, this));
        }

        private void Die(DamageReport report)
        {
            deathAge = 0f;
            CharacterBody victim = body;
            if (victim)
            {
                foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>()) machine.enabled = false;
                if (victim.characterMotor) victim.characterMotor.moveDirection = Vector3.zero;
                Transform model = victim.modelLocator ? victim.modelLocator.modelTransform : null;
                RagdollController ragdoll = model ? model.GetComponent<RagdollController>() : null;
                if (ragdoll) ragdoll.BeginRagdoll(report.damageInfo.force);
            }
            GlobalEventManager.ServerCharacterDeath(report);
        }

        private void FixedUpdate()
        {
            if (deathAge >= 0f)
            {
                deathAge += Time.fixedDeltaTime;
                if (deathAge >= 2f) Destroy(gameObject);
                return;
            }
            // Barrier decays over 30 seconds from full.
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * Time.fixedDeltaTime);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;

        public static event Action<DamageReport> onDeathProcServer;

        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance)
                {
                    GameObject go = new GameObject("GlobalEventManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // The game also runs its item procs on each hit here; this stub only applies the
            // two-second Slow50 buff for SlowOnHit.
            if (damageInfo == null || damageInfo.rejected || damageInfo.procCoefficient <= 0f || !victim) return;
            CharacterBody victimBody = victim.GetComponent<CharacterBody>();
            if (!victimBody) return;
            if (damageInfo.damageType.Has(DamageType.SlowOnHit)) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow50, 2f);
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            // The game's on-hit-all effects come from items; without such items a hit changes nothing here.
        }

        internal static void ServerCharacterDeath(DamageReport report)
        {
            onDeathProcServer?.Invoke(report);
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (!body) return;
            Vector3 footOffset = body.transform.position - body.footPosition;
            body.transform.position = targetFootPosition + footOffset;
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }
}
