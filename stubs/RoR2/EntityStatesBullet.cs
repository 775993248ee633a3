// Stand-in for the game's bullet-firing base state and the few survivor states the plugin reads (EntityStates.*).
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericBulletBaseState : BaseState
    {
        public float baseDuration = 0.1f;
        public int bulletCount = 1;
        public float maxDistance = 50f;
        public float bulletRadius;
        public bool useSmartCollision;
        public float damageCoefficient = 0.1f;
        public float procCoefficient = 1f;
        public float force;
        public float minSpread;
        public float maxSpread;
        public float spreadBloomValue;
        public float recoilAmplitudeY;
        public float recoilAmplitudeX;
        public string muzzleName;
        public string fireSoundString;
        public GameObject muzzleFlashPrefab;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        protected float duration;
        protected DamageTypeCombo _damageType = DamageType.Generic;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.01f, attackSpeedStat);
            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, duration + 2f);
            DoFireEffects();
            PlayFireAnimation();
            if (isAuthority)
            {
                FireBullet(aimRay);
                OnFireBulletAuthority(aimRay);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        protected virtual void DoFireEffects()
        {
            Util.PlaySound(fireSoundString, gameObject);
            if (muzzleFlashPrefab) EffectManager.SimpleMuzzleFlash(muzzleFlashPrefab, gameObject, muzzleName, false);
        }

        protected virtual void PlayFireAnimation()
        {
        }

        /// <summary>
        /// bulletRadius and useSmartCollision are never copied into the BulletAttack in this stub,
        /// unlike the game's base state, which passes them on as radius and smartCollision;
        /// spreadBloomValue and the recoil amplitudes also go unused here.
        /// </summary>
        protected BulletAttack GenerateBulletAttack(Ray aimRay)
        {
            return new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = minSpread,
                maxSpread = maxSpread,
                bulletCount = (uint)Mathf.Max(1, bulletCount),
                damage = damageStat * damageCoefficient,
                procCoefficient = procCoefficient,
                force = force,
                maxDistance = maxDistance,
                isCrit = RollCrit(),
                damageType = _damageType,
                muzzleName = muzzleName,
                tracerEffectPrefab = tracerEffectPrefab,
                hitEffectPrefab = hitEffectPrefab
            };
        }

        public virtual void ModifyBulletAttack(ref BulletAttack bulletAttack)
        {
        }

        protected virtual void FireBullet(Ray aimRay)
        {
            BulletAttack bulletAttack = GenerateBulletAttack(aimRay);
            ModifyBulletAttack(ref bulletAttack);
            bulletAttack.Fire();
        }

        protected virtual void OnFireBulletAuthority(Ray aimRay)
        {
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : GenericBulletBaseState
    {
        // The game's effect prefabs are art; the stand-in has none, so these stay empty unless a host sets them.
        public static GameObject muzzleEffectPrefab;
        public static new GameObject hitEffectPrefab;
        public static new GameObject tracerEffectPrefab;

        public FirePistol2()
        {
            baseDuration = 0.2f;
            damageCoefficient = 1f;
            maxDistance = 200f;
            // Every shot leaves from MuzzleRight in this stub, while the game's pistol alternates
            // between its left and right muzzles.
            muzzleName = "MuzzleRight";
            _damageType = DamageSource.Primary;
        }

        public override void OnEnter()
        {
            muzzleFlashPrefab = muzzleEffectPrefab;
            base.hitEffectPrefab = FirePistol2.hitEffectPrefab;
            base.tracerEffectPrefab = FirePistol2.tracerEffectPrefab;
            base.OnEnter();
        }
    }
}

namespace EntityStates.Huntress
{
    public class BlinkState : BaseState
    {
        public static GameObject blinkPrefab;
    }
}

namespace EntityStates.Merc
{
    public class Evis : BaseState
    {
        public static GameObject blinkPrefab;
    }

    public class EvisDash : BaseState
    {
        public static GameObject blinkPrefab;
    }
}

namespace EntityStates.Railgunner.Scope
{
    public class BaseScopeState : BaseSkillState
    {
        public GameObject scopeOverlayPrefab;
        public CharacterCameraParams cameraParams;
    }

    public class ActiveScopeHeavy : BaseScopeState
    {
    }
}
