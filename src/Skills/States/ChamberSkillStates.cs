/*
 * Entity states and helpers for the Chamber skills: a Headhunter pistol shot, the Tour De Force
 * rifle shot and its ammo-gated variant, a Trademark projectile throw, and Rendezvous anchor
 * placement and teleport. The two bullet states fire along a crosshair-aligned ray from
 * ChamberAim, which reads the camera rig that follows the body. The rifle state applies its own
 * spread, makes the bullet pierce characters, and scales damage per hit through a callback that
 * the subclass extends with weak-point scaling. Animations go through ChamberAnim.TryPlay, which
 * fits a named animator state to the skill's duration.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills.States {
/// <summary>
/// Tour De Force shot gated by the ChamberTdfKit component's ammo and scope state; the base damage
/// coefficient is fixed so HitMultiplier can rescale it per weak-point hit.
/// </summary>
public class FireTdfShot : FireTourDeForce {
    public FireTdfShot() {
        baseDuration = ChamberKit.TdfShotInterval;
        damageCoefficient = ChamberKit.TdfBaseCoefficient;
    }
    /// <summary>
    /// Only weak-point hits on a body with a health component scale damage; each such hit is
    /// counted per body instance and the body is marked. Returning TdfShotCoefficient(hits) /
    /// TdfBaseCoefficient turns the base coefficient set in the constructor into
    /// TdfShotCoefficient(hits): if that coefficient were twice the base, this returns 2.
    /// </summary>
    protected override float HitMultiplier(HurtBox hurtBox, bool weakPoint) {
        var kit = GetComponent<ChamberTdfKit>();
        var body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
        if (!kit || !body) return 1f;
        if (!weakPoint) return 1f;
        int hits = kit.Logic.RegisterWeakPointHit(body.GetInstanceID());
        kit.Mark(body, hits);
        return ChamberKit.TdfShotCoefficient(hits) / ChamberKit.TdfBaseCoefficient;
    }
    public override void OnEnter() {
        // On authority a failed fire press (no kit, or PressFire not reporting Fired) returns to
        // the main state before base.OnEnter, so no bullet, sound or animation happens.
        if (isAuthority) {
            var kit = GetComponent<ChamberTdfKit>();
            if (!kit || kit.Logic.PressFire() != TdfAction.Fired) {
                outer.SetNextStateToMain();
                return;
            }
            ChamberKitEvents.RaiseShot(characterBody, kit.Logic.Ammo);
            ChamberSkills.Log?.LogInfo($"[Chamber skills] Tour De Force shot, {kit.Logic.Ammo} left");
            // Hip fire widens the spread range, which ModifyBulletAttack then turns into a single
            // random direction; scoped fire keeps zero spread and cuts both recoil axes to 20%.
            if (!kit.Logic.Scoped) {
                minSpread = ChamberKit.TdfHipSpreadMin;
                maxSpread = ChamberKit.TdfHipSpreadMax;
            }
            if (kit.Logic.Scoped) {
                recoilAmplitudeY *= 0.2f;
                recoilAmplitudeX *= 0.2f;
            }
        }
        base.OnEnter();
    }
    /// <summary>
    /// Scoped shots aim straight down the camera's forward ray; without a kit, out of scope or
    /// without a camera rig for this body, the base aim is used.
    /// </summary>
    protected override bool ScopeRay(out Ray ray) {
        ray = default;
        var kit = GetComponent<ChamberTdfKit>();
        if (!kit || !kit.Logic.Scoped) return false;
        return ChamberAim.CameraRay(characterBody, out ray);
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
}

/// <summary>
/// Animator state names, float rate parameter names, muzzle child names and sound events; a name
/// the animator lacks makes TryPlay do nothing for that state.
/// </summary>
public static class ChamberAnim {
    public const string GestureLayer = "Gesture, Override";
    public const string AdditiveGestureLayer = "Gesture, Additive";
    public const string BodyLayer = "Body";
    public const string HeadhunterState = "FireHeadhunter";
    public const string HeadhunterRate = "FireHeadhunter.playbackRate";
    public const string HeadhunterMuzzle = "MuzzleHeadhunter";
    public const string HeadhunterSound = "Play_bandit2_m1_rifle";
    public const string TrademarkState = "ThrowTrademark";
    public const string TrademarkRate = "ThrowTrademark.playbackRate";
    public const string TrademarkMuzzle = "MuzzleTrademark";
    public const string TrademarkSound = "Play_engi_M2_throw";
    public const string RendezvousState = "Rendezvous";
    public const string RendezvousRate = "Rendezvous.playbackRate";
    public const string RendezvousSound = "Play_huntress_shift_mini_blink";
    public const string RendezvousPlaceState = "PlaceAnchor";
    public const string RendezvousPlaceRate = "PlaceAnchor.playbackRate";
    public const string TieAdjustState = "TieAdjust";
    public const string TieAdjustRate = "TieAdjust.playbackRate";
    public const string TrapCardState = "TrapCard";
    public const string TrapCardRate = "TrapCard.playbackRate";
    public const string AnchorCardState = "AnchorCard";
    public const string AnchorCardRate = "AnchorCard.playbackRate";
    public const string RecallState = "RecallAnchor";
    public const string RecallRate = "RecallAnchor.playbackRate";
    public const string TeleportArriveState = "TeleportArrive";
    public const string TeleportArriveRate = "TeleportArrive.playbackRate";
    public const float TeleportArriveStart = 0.17777778f;
    public const string TdfEquipState = "EquipRifle";
    public const string TdfEquipRate = "EquipRifle.playbackRate";
    public const string TdfScopeInState = "ScopeIn";
    public const string TdfScopeInRate = "ScopeIn.playbackRate";
    public const string TdfScopeOutState = "ScopeOut";
    public const string TdfScopeOutRate = "ScopeOut.playbackRate";
    public const string TourDeForceState = "FireTourDeForce";
    public const string TourDeForceRate = "FireTourDeForce.playbackRate";
    public const string TourDeForceMuzzle = "MuzzleTourDeForce";
    public const string TourDeForceSound = "Play_railgunner_m2_fire";
    public const string FallbackMuzzle = "MuzzleRight";

    /// <summary>
    /// Pre-sets the throw rate so the clip named throwClip lasts throwTime, using the first
    /// matching clip, then plays the card state from 0 to cardEnd over drawTime. The throw state
    /// itself is not started here.
    /// </summary>
    internal static void PlayCardThenThrow(Animator animator, string cardState, string cardRate, float cardEnd, string throwRate, string throwClip, float drawTime, float throwTime) {
        if (!animator || !animator.runtimeAnimatorController) return;
        foreach (var clip in animator.runtimeAnimatorController.animationClips) {
            if (clip && clip.name == throwClip && throwTime > 0f && HasFloat(animator, throwRate)) {
                animator.SetFloat(throwRate, clip.length / throwTime);
                break;
            }
        }
        TryPlay(animator, cardState, cardRate, drawTime, 0f, cardEnd);
    }

    /// <summary>
    /// Stretches the played part of the state to last duration: rate is reset to 1 and the animator
    /// updated so the state length is read unscaled, then rate = length / duration. Example: a 1.2
    /// s clip with start 0 and end 0.5 gives 0.6 s; with duration 0.3 the rate parameter becomes 2.
    /// </summary>
    internal static void TryPlay(Animator animator, string state, string rateParam, float duration, float startNormalized = 0f, float endNormalized = 1f) {
        // Headhunter does not use the animator state; it only kicks the ChamberAnimationDriver on
        // the same object.
        if (state == HeadhunterState) {
            var driver = animator ? animator.GetComponent<ChamberAnimationDriver>() : null;
            if (driver) driver.Kick();
            return;
        }
        // Layer search order is Gesture Override, then Gesture Additive, then Body; the state must
        // exist on the chosen layer or nothing plays.
        string layer = ChamberSkills.HasAnimatorState(animator, GestureLayer, state) ? GestureLayer
            : ChamberSkills.HasAnimatorState(animator, AdditiveGestureLayer, state) ? AdditiveGestureLayer
            : BodyLayer;
        if (duration <= 0f || !ChamberSkills.HasAnimatorState(animator, layer, state)) return;
        int layerIndex = animator.GetLayerIndex(layer);
        bool hasRate = HasFloat(animator, rateParam);
        animator.speed = 1f;
        animator.Update(0f);
        if (hasRate) animator.SetFloat(rateParam, 1f);
        animator.Play(state, layerIndex, startNormalized);
        animator.Update(0f);
        float length = animator.GetCurrentAnimatorStateInfo(layerIndex).length * (endNormalized - startNormalized);
        // Without a matching float parameter the state still plays, but at its natural speed.
        if (hasRate && length > 0f && state != HeadhunterState) animator.SetFloat(rateParam, length / duration);
    }

    /// <summary>
    /// True only for a float-typed parameter with exactly this name; a null or empty name is always
    /// false.
    /// </summary>
    private static bool HasFloat(Animator animator, string name) {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var parameter in animator.parameters)
            if (parameter.type == AnimatorControllerParameterType.Float && parameter.name == name) return true;
        return false;
    }
}

internal static class ChamberAim {
    /// <summary>
    /// Returns the transform of the scene camera of the first rig whose target is this body; false
    /// when no rig follows the body.
    /// </summary>
    internal static bool CameraRay(CharacterBody body, out Ray ray) {
        foreach (var rig in CameraRigController.readOnlyInstancesList) {
            if (rig && body && rig.targetBody == body && rig.sceneCam) {
                var cam = rig.sceneCam.transform;
                ray = new Ray(cam.position, cam.forward);
                return true;
            }
        }
        ray = default;
        return false;
    }
    /// <summary>
    /// Projects the aim origin onto the camera line and starts the ray there along the camera's
    /// forward direction, so shots follow the crosshair. Example: an aim origin 5 m ahead of the
    /// camera gives a ray starting 5 m along the camera ray; an origin behind the camera clamps to
    /// the camera position. Without a camera the aim ray is returned unchanged.
    /// </summary>
    internal static Ray Crosshair(CharacterBody body, Ray aimRay) {
        if (!CameraRay(body, out var camRay)) return aimRay;
        return new Ray(camRay.GetPoint(Mathf.Max(0f, Vector3.Dot(aimRay.origin - camRay.origin, camRay.direction))), camRay.direction);
    }
}

public class FireHeadhunter : GenericBulletBaseState {
    public FireHeadhunter() {
        baseDuration = ChamberSkillMath.HeadhunterBaseDuration;
        damageCoefficient = ChamberSkillMath.HeadhunterDamageCoefficient;
        procCoefficient = ChamberSkillMath.HeadhunterProcCoefficient;
        force = ChamberSkillMath.HeadhunterForce;
        maxDistance = ChamberSkillMath.HeadhunterMaxDistance;
        bulletCount = 1;
        bulletRadius = 0.1f;
        useSmartCollision = true;
        minSpread = 0f;
        maxSpread = 0f;
        spreadBloomValue = ChamberSkillMath.HeadhunterSpreadBloom;
        recoilAmplitudeY = ChamberSkillMath.HeadhunterRecoil;
        recoilAmplitudeX = 0.5f;
        muzzleName = ChamberAnim.HeadhunterMuzzle;
        fireSoundString = ChamberAnim.HeadhunterSound;
        _damageType = (DamageTypeCombo)DamageSource.Primary;
    }
    /// <summary>
    /// Effect prefabs and the muzzle fallback are assigned before base.OnEnter because the base
    /// state uses them when it fires.
    /// </summary>
    public override void OnEnter() {
        muzzleFlashPrefab = FirePistol2.muzzleEffectPrefab;
        tracerEffectPrefab = FirePistol2.tracerEffectPrefab;
        hitEffectPrefab = FirePistol2.hitEffectPrefab;
        if (!FindModelChild(muzzleName)) muzzleName = ChamberAnim.FallbackMuzzle;
        base.OnEnter();
        ChamberAudio.Play("headhunter_fire", characterBody ? characterBody.corePosition : transform.position, 1f, null, 0f);
    }
    protected override void FireBullet(Ray aimRay) {
        base.FireBullet(ChamberAim.Crosshair(characterBody, aimRay));
    }
    public override void ModifyBulletAttack(ref BulletAttack bulletAttack) {
        // No distance falloff, so the pistol does full damage up to maxDistance.
        bulletAttack.falloffModel = BulletAttack.FalloffModel.None;
    }
    protected override void PlayFireAnimation() {
        ChamberAnim.TryPlay(GetModelAnimator(), ChamberAnim.HeadhunterState, ChamberAnim.HeadhunterRate, duration, 0f, 1f);
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

public class FireTourDeForce : GenericBulletBaseState {
    /// <summary>
    /// Direction chosen by ModifyBulletAttack for a spread shot, reused by OnFireBulletAuthority so
    /// the tracer follows the same line as the bullet.
    /// </summary>
    private Vector3? _spreadDirection;
    /// <summary>
    /// Shared inflictor object for server-side damage from this state, created by TdfRound.
    /// </summary>
    private static GameObject _tdfRound;

    public FireTourDeForce() {
        baseDuration = ChamberSkillMath.TourDeForceBaseDuration;
        damageCoefficient = ChamberSkillMath.TourDeForceDamageCoefficient;
        procCoefficient = ChamberSkillMath.TourDeForceProcCoefficient;
        force = ChamberSkillMath.TourDeForceForce;
        maxDistance = 1000f;
        bulletCount = 1;
        bulletRadius = 0.2f;
        useSmartCollision = true;
        minSpread = 0f;
        maxSpread = 0f;
        spreadBloomValue = 0f;
        recoilAmplitudeY = ChamberSkillMath.TourDeForceRecoil;
        recoilAmplitudeX = 1f;
        muzzleName = ChamberAnim.TourDeForceMuzzle;
        fireSoundString = ChamberAnim.TourDeForceSound;
        DamageTypeCombo damageType = DamageType.SlowOnHit;
        damageType.damageSource = DamageSource.Special;
        _damageType = damageType;
    }
    public override void OnEnter() {
        muzzleFlashPrefab = FirePistol2.muzzleEffectPrefab;
        // No tracer prefab, so the base draws no tracer; OnFireBulletAuthority raises a tracer
        // event instead.
        tracerEffectPrefab = null;
        hitEffectPrefab = FirePistol2.hitEffectPrefab;
        if (!FindModelChild(muzzleName)) muzzleName = ChamberAnim.FallbackMuzzle;
        base.OnEnter();
    }
    protected override void FireBullet(Ray aimRay) {
        base.FireBullet(ChamberAim.Crosshair(characterBody, aimRay));
    }
    /// <summary>
    /// Tracer end is the first world-geometry hit along the shot, or maxDistance when nothing is
    /// hit. A scoped tracer starts 0.4 m along the camera ray and 0.1 m lower so it is not drawn
    /// from inside the camera; otherwise it starts at the muzzle, or the aim origin if the muzzle
    /// is missing.
    /// </summary>
    protected override void OnFireBulletAuthority(Ray aimRay) {
        bool scoped = ScopeRay(out var scopeRay);
        if (scoped) aimRay = scopeRay;
        else if (_spreadDirection.HasValue) aimRay.direction = _spreadDirection.Value;
        Vector3 end = Physics.Raycast(aimRay, out var hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            ? hit.point : aimRay.GetPoint(maxDistance);
        var muzzle = FindModelChild(muzzleName);
        Vector3 start = scoped ? aimRay.GetPoint(0.4f) - Vector3.up * 0.1f : muzzle ? muzzle.position : aimRay.origin;
        ChamberKitEvents.RaiseTracer(characterBody, start, end);
    }
    /// <summary>
    /// Per-hit damage factor for subclasses; the base rifle leaves damage unchanged.
    /// </summary>
    protected virtual float HitMultiplier(HurtBox hurtBox, bool weakPoint) => 1f;

    /// <summary>
    /// Lazily created object kept across scene loads; it is created again if it has been destroyed.
    /// </summary>
    internal static GameObject TdfRound {
        get {
            if (!_tdfRound) {
                _tdfRound = new GameObject("ChamberTourDeForceRound");
                Object.DontDestroyOnLoad(_tdfRound);
            }
            return _tdfRound;
        }
    }

    protected virtual bool ScopeRay(out Ray ray) {
        ray = default;
        return false;
    }
    /// <summary>
    /// A scoped shot replaces origin and direction with the camera ray; otherwise a non-zero spread
    /// is resolved here into one direction and the spread is zeroed so the bullet is not randomized
    /// a second time.
    /// </summary>
    public override void ModifyBulletAttack(ref BulletAttack bulletAttack) {
        if (ScopeRay(out var scopeRay)) {
            bulletAttack.origin = scopeRay.origin;
            bulletAttack.aimVector = scopeRay.direction;
        } else if (bulletAttack.maxSpread > 0f) {
            Vector3 forward = bulletAttack.aimVector.normalized;
            // Any vector perpendicular to forward serves as the tilt axis; when forward is nearly
            // vertical the cross product is close to zero, so world right is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            side = side.sqrMagnitude > 1e-06f ? side.normalized : Vector3.right;
            // Tilt by an angle between minSpread and maxSpread around an axis rotated randomly
            // about forward, giving a direction anywhere on that cone band.
            float angle = Random.Range(bulletAttack.minSpread, bulletAttack.maxSpread);
            Vector3 axis = Quaternion.AngleAxis(Random.Range(0f, 360f), forward) * side;
            _spreadDirection = Quaternion.AngleAxis(angle, axis) * forward;
            bulletAttack.aimVector = _spreadDirection.Value;
            bulletAttack.minSpread = 0f;
            bulletAttack.maxSpread = 0f;
        }
        // Sniper mode lets hits report isSniperHit for weak points, and stopping only on world
        // geometry lets the bullet pass through characters.
        bulletAttack.sniper = true;
        bulletAttack.falloffModel = BulletAttack.FalloffModel.None;
        bulletAttack.stopperMask = LayerIndex.world.mask;
        bulletAttack.modifyOutgoingDamageCallback = ModifyTdfDamage;
    }
    protected override void PlayFireAnimation() {
        ChamberAnim.TryPlay(GetModelAnimator(), ChamberAnim.TourDeForceState, ChamberAnim.TourDeForceRate, duration, 0f, 1f);
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

    /// <summary>
    /// Runs once for each target the bullet hits: scales damage by distance, applies the weak-point
    /// factor, then lowers attack.damage by the pierce falloff so each later target in the same
    /// shot starts from reduced damage.
    /// </summary>
    private void ModifyTdfDamage(BulletAttack attack, ref BulletAttack.BulletHit hit, DamageInfo info) {
        info.damage *= ChamberKit.TdfDistanceMultiplier(hit.distance);
        // Clients get no inflictor since TdfRound is only used on the server.
        info.inflictor = NetworkServer.active ? TdfRound : null;
        // Weak-point hits take their crit state from the attack's own crit roll.
        if (hit.isSniperHit) info.crit = attack.isCrit;
        info.damage *= HitMultiplier(hit.hitHurtBox, hit.isSniperHit);
        attack.damage *= ChamberSkillMath.TourDeForcePierceFalloff;
    }
}

public class ThrowTrademark : BaseSkillState {
    private float _duration;
    public override void OnEnter() {
        base.OnEnter();
        // The throw is shortened by attack speed: at attack speed 2 it lasts half the base
        // duration.
        _duration = ChamberSkillMath.TrademarkBaseDuration / attackSpeedStat;
        Ray aimRay = GetAimRay();
        StartAimMode(aimRay, 2f, false);
        Util.PlaySound(ChamberAnim.TrademarkSound, gameObject);
        ChamberAnim.TryPlay(GetModelAnimator(), ChamberAnim.TrademarkState, ChamberAnim.TrademarkRate, _duration, 0f, 1f);
        // Only the authority spawns the projectile, and only when both the projectile prefab and
        // the ProjectileManager exist.
        if (isAuthority && ChamberSkills.TrademarkProjectile && ProjectileManager.instance) {
            // Falls back to the generic right muzzle, and to the aim origin if neither muzzle
            // child exists.
            var muzzle = FindModelChild(ChamberAnim.TrademarkMuzzle) ?? FindModelChild(ChamberAnim.FallbackMuzzle);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = ChamberSkills.TrademarkProjectile,
                position = muzzle ? muzzle.position : aimRay.origin,
                rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
                owner = gameObject,
                damage = damageStat * ChamberSkillMath.TrademarkDamageCoefficient,
                force = ChamberSkillMath.TrademarkThrowForce,
                crit = RollCrit(),
                damageTypeOverride = (DamageTypeCombo)DamageSource.Secondary
            });
        }
    }
    public override void FixedUpdate() {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

public class RendezvousState : BaseSkillState {
    private float _duration;
    public override void OnEnter() {
        base.OnEnter();
        // Unlike the throw, this duration is not scaled by attack speed.
        _duration = ChamberSkillMath.RendezvousBaseDuration;
        // Only the authority acts on the anchor; other instances just wait out the duration.
        if (!isAuthority || !characterBody) return;
        var anchor = GetComponent<ChamberRendezvousAnchor>();
        // The anchor component is added to the body on first use and kept there, so the anchor
        // persists between uses.
        if (!anchor) anchor = gameObject.AddComponent<ChamberRendezvousAnchor>();
        Vector3 feet = characterBody.footPosition;
        float distance = anchor.DistanceFrom(feet);
        // Teleport when DecideRendezvous chooses it from whether an anchor exists, the distance
        // from the feet and the range; the effect plays at the old position before the body moves,
        // and the anchor is cleared after use.
        if (ChamberSkillMath.DecideRendezvous(anchor.HasAnchor, distance, ChamberSkillMath.RendezvousRange) == ChamberSkillMath.RendezvousAction.Teleport) {
            if (EntityStates.Huntress.BlinkState.blinkPrefab)
                EffectManager.SimpleEffect(EntityStates.Huntress.BlinkState.blinkPrefab, characterBody.corePosition, Quaternion.identity, true);
            TeleportHelper.TeleportBody(characterBody, anchor.Position, false);
            anchor.Clear();
            Util.PlaySound(ChamberAnim.RendezvousSound, gameObject);
            ChamberAnim.TryPlay(GetModelAnimator(), ChamberAnim.RendezvousState, ChamberAnim.RendezvousRate, _duration, 0f, 1f);
            ChamberSkills.Log?.LogInfo($"[Chamber skills] Rendezvous teleport {distance:0.0} m");
            return;
        }
        // Every other decision places the anchor at the feet, replacing any previous one, and adds
        // one stock back so placing does not cost a charge.
        anchor.Place(feet);
        activatorSkillSlot?.AddOneStock();
        ChamberSkills.Log?.LogInfo($"[Chamber skills] Rendezvous anchor placed at {feet} (previous distance {distance:0.0} m)");
    }
    public override void FixedUpdate() {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
}
