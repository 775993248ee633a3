/*
 * Adds procedural posing on top of an Animator-driven Chamber model each frame. Update handles the
 * animator inputs: it smooths the grounded flag for bodies this client does not control, swaps the
 * held card objects for the weapon renderers based on the gesture layer's state, fades the
 * UpperBody and AimPitch layers during teleport arrival, and turns the measured turn rate into
 * turn parameters. LateUpdate then adjusts the bones the animator has just posed. AimSpine sets
 * aimForward, which the rifle correction reads later in the same pass. AimPitch's layer weight is
 * scaled by aimWeight, which LateUpdate sets. weaponsHidden, set in Update, gates the pistol's
 * rest straightening, and an outside call to Kick starts the recoil that AimPistolArm applies.
 */
using System;
using System.Collections.Generic;
using ChamberMod.Skills;
using RoR2;
using UnityEngine;

namespace ChamberMod
{
    // Per-frame Chamber animation: fades the gesture layer, swaps cards in for the
    // weapons, and procedurally aims the spine, the pistol arm and the rifle.
    [DefaultExecutionOrder(1000)]
    internal sealed class ChamberAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// Awake zeroes this layer, and Update fades it. Its weight also suppresses both pistol arm
        /// aiming and rest straightening, so gestures fully override the right arm.
        /// </summary>
        private const string GestureLayer = "Gesture, Override";
        // Arms-only sprint pose, hand-driven until the authored pose lands. Off:
        // authored sprint animation plays on its own.
        private static readonly bool ProceduralSprintArms = false;
        // Spine lean into forward speed. Off.
        private static readonly bool ProceduralRunLean = false;
        /// <summary>
        /// These hashes are computed once. Awake checks whether isSprinting, rifleEquipped and
        /// isTurning exist as bool parameters, so reads against a controller that lacks them are
        /// skipped.
        /// </summary>
        private static readonly int SprintHash = Animator.StringToHash("isSprinting");
        private static readonly int GroundedHash = Animator.StringToHash("isGrounded");
        private static readonly int MovingHash = Animator.StringToHash("isMoving");
        private static readonly int RifleHash = Animator.StringToHash("rifleEquipped");
        private static readonly int ScopedHash = Animator.StringToHash("rifleScoped");
        /// <summary>
        /// The weight step per frame is deltaTime / 0.15, so a full fade from 1 to 0 takes 0.15 s.
        /// </summary>
        private const float FadeSeconds = 0.15f;
        private Animator animator;
        /// <summary>
        /// A value of -1 means the named layer does not exist. Every use checks for &gt;= 0 first.
        /// </summary>
        private int layer = -1;
        private int upperLayer = -1;
        private int aimLayer = -1;
        /// <summary>
        /// The UpperBody layer weight starts at 1 and falls toward 0 while TeleportArrive plays. It
        /// also multiplies the AimPitch layer weight.
        /// </summary>
        private float upperWeight = 1f;
        private const float UpperFadeSeconds = 0.15f;
        private const float ArmFadeSeconds = 0.15f;
        /// <summary>
        /// A raw grounded reading must disagree with the smoothed value for 0.15 s in a row before
        /// the animator sees it.
        /// </summary>
        private const float RemoteGroundedHold = 0.15f;
        private float groundedChangeAge;
        /// <summary>
        /// groundedLogAt starts at 0, so the first check only opens the 10 s counting window and
        /// logs nothing.
        /// </summary>
        private float groundedLogAt;
        private int groundedFlips;
        private bool remoteGrounded = true;
        private bool lastRawGrounded = true;
        private GameObject trapCard;
        private GameObject teleportCard;
        /// <summary>
        /// Awake finds these bones by name. Any of them may stay null, and each user checks the
        /// ones it needs.
        /// </summary>
        private Transform lShoulder;
        private Transform lElbow;
        private Transform lHand;
        private Transform rShoulder;
        private Transform rElbow;
        private Transform rHand;
        private Transform lFoot;
        private Transform rFoot;
        private Transform weaponPoint;
        private static readonly int ArriveHash = Animator.StringToHash("TeleportArrive");
        private static readonly int TrapCardHash = Animator.StringToHash("TrapCard");
        private static readonly int AnchorCardHash = Animator.StringToHash("AnchorCard");
        private static readonly int TrapThrowHash = Animator.StringToHash("ThrowTrademark");
        private static readonly int AnchorThrowHash = Animator.StringToHash("PlaceAnchor");
        private static readonly int EmptyHash = Animator.StringToHash("Empty");
        /// <summary>
        /// This is true when the controller is named ChamberLobby. In that case Update does
        /// nothing, and HoldRifle only forces the rifle renderers on.
        /// </summary>
        private bool lobby;
        // Procedural aim: yaw and pitch toward the aim ray, fed to the animator.
        private const float AimYawLimit = 45f;
        private const float AimPitchLimit = 89f;
        private const float AimFadeSeconds = 0.2f;
        /// <summary>
        /// While sprinting without shouldAim, both yaw and pitch are clamped to ±20 degrees instead
        /// of ±45 and ±89.
        /// </summary>
        private const float SprintLookLimit = 20f;
        private CharacterModel characterModel;
        /// <summary>
        /// This weight fades between 0 and 1 over 0.2 s. It scales the yaw and pitch folded into
        /// aimForward, and Update also uses it as the AimPitch layer weight.
        /// </summary>
        private float aimWeight;
        private float smoothYaw, smoothYawVelocity, smoothPitch, smoothPitchVelocity;
        private const float AimSmoothSeconds = 0.1f;
        /// <summary>
        /// This is the time constant of an exponential slerp. At 60 fps, 1 - e^(-0.0167/0.05) ≈
        /// 0.28, so the arm closes about 28% of the remaining gap each frame.
        /// </summary>
        private const float ArmAimSmooth = 0.05f;
        /// <summary>
        /// turnDirection moves at most 4 units per second, so flipping from -1 to +1 during a held
        /// turn takes 0.5 s.
        /// </summary>
        private const float TurnBlendPerSecond = 4f;
        /// <summary>
        /// A zero vector here means no arm aim has been taken yet, and the first use snaps straight
        /// to the raw aim.
        /// </summary>
        private Vector3 smoothArmAim;
        private float turnDirection;
        /// <summary>
        /// AimSpine rebuilds this every LateUpdate and leaves it at the body's forward whenever it
        /// returns early. ApplyRifleFix aims the rifle along it.
        /// </summary>
        private Vector3 aimForward;
        private static readonly int AimYawHash = Animator.StringToHash("aimYaw");
        private static readonly int AimPitchHash = Animator.StringToHash("aimPitch");
        private static readonly int TurnDirectionHash = Animator.StringToHash("turnDirection");
        private static readonly int TurningHash = Animator.StringToHash("isTurning");
        // The R arm aims the Headhunter down the aim ray, recoil and all: shoulder
        // and hand are re-posed so the barrel lands on the aim direction.
        private const float ArmAimIn = 0.15f;
        /// <summary>
        /// The arm rises over 0.15 s and lowers over 0.35 s.
        /// </summary>
        private const float ArmAimOut = 0.35f;
        private const float ArmYawLeft = 15f;
        private const float ArmYawRight = 70f;
        private Transform pistolGrip;
        private Transform pistolMuzzle;
        /// <summary>
        /// This is the signed unit axis in the grip's local space that points most nearly toward
        /// the muzzle. Awake sets it.
        /// </summary>
        private Vector3 pistolBarrelLocal;
        private float armAimWeight;
        /// <summary>
        /// At 7 units per second of forward speed the lean reaches its full 4 degrees, and it
        /// scales linearly below that.
        /// </summary>
        private const float LeanMaxDegrees = 4f;
        private const float LeanFullSpeed = 7f;
        private Transform spineBase;
        /// <summary>
        /// These are Spine2 to Spine4. AimSpine only requires that all three exist; the aim itself
        /// reaches the spine through animator parameters.
        /// </summary>
        private readonly Transform[] spine = new Transform[3];
        private Vector3 lastPosition;
        private float lean;
        private bool hasSprint;
        private bool hasRifle;
        private bool hasTurning;
        private float lastYaw;
        /// <summary>
        /// This counts down from 0.25 s after the last frame that turned faster than 90 degrees per
        /// second. isTurning stays true while it is above 0.
        /// </summary>
        private float turnHold;
        private Transform rifleGrip;
        private Vector3 rifleBarrelLocal;
        /// <summary>
        /// These are unit axes in the grip's local space. When rifleUpLocal is zero, every
        /// correction path is skipped, and the rifle renderers then follow only visibility and
        /// scope.
        /// </summary>
        private Vector3 rifleUpLocal;
        private float armWeight;
        /// <summary>
        /// These hold each rifle part's local transform after the last correction, plus the tune
        /// key it was built for. Both arrays are indexed in parallel with rifleParts.
        /// </summary>
        private Vector3[] rifleFixPos;
        private Quaternion[] rifleFixRot;
        private string rifleFixTune;
        private Renderer[] rifleRenderers;
        private Renderer[] weaponRenderers;
        private bool weaponsHidden;
        /// <summary>
        /// Parts are stored in hierarchy traversal order from Awake. Every cached rest and fix
        /// array uses this same order.
        /// </summary>
        private readonly List<Transform> rifleParts = new List<Transform>();
        /// <summary>
        /// This is true once the rifle's current showing has been corrected. It is reset when the
        /// rifle reappears without a cache for the current tune.
        /// </summary>
        private bool rifleCorrected;
        private bool rifleWasVisible;
        /// <summary>
        /// These are captured on the first ApplyRifleFix, before any rotation is applied, and never
        /// change after that.
        /// </summary>
        private Vector3[] rifleRestPos;
        private Quaternion[] rifleRestRot;
        private const float RifleDownDegrees = 5f;
        private const float RestStraightenDegrees = 25f;
        /// <summary>
        /// Kick envelope examples: at 0.05 s it is sin(45°) ≈ 0.71, at 0.1 s it peaks at 1, at 0.21
        /// s it is e^-1 ≈ 0.37, and at the 0.6 s cutoff it is e^(-0.5/0.11) ≈ 0.01.
        /// </summary>
        private const float KickFlipDegrees = 11.5f;
        private const float KickPeakSeconds = 0.1f;
        private const float KickDecaySeconds = 0.11f;
        private const float KickLength = 0.6f;
        /// <summary>
        /// A negative value means no recoil is playing.
        /// </summary>
        private float kickAge = -1f;

        /// <summary>
        /// Caches the animator, layer indices, named bones and weapon parts once. Anything that is
        /// not found stays null or -1, and the per-frame code tests for that.
        /// </summary>
        private void Awake()
        {
            animator = GetComponent<Animator>();
            layer = animator ? animator.GetLayerIndex(GestureLayer) : -1;
            if (layer >= 0)
            {
                animator.SetLayerWeight(layer, 0f);
            }
            lobby = animator && animator.runtimeAnimatorController &&
                    animator.runtimeAnimatorController.name == "ChamberLobby";

            upperLayer = animator ? animator.GetLayerIndex("UpperBody") : -1;
            aimLayer = animator ? animator.GetLayerIndex("AimPitch") : -1;
            // Passing true includes inactive children, so parts of a hidden weapon are still
            // found. If a name matches several transforms, the last one visited wins.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                switch (t.name)
                {
                    case "L_Shoulder": lShoulder = t; break;
                    case "L_Elbow": lElbow = t; break;
                    case "L_Hand": lHand = t; break;
                    case "R_Shoulder": rShoulder = t; break;
                    case "R_Elbow": rElbow = t; break;
                    case "R_Hand": rHand = t; break;
                    case "R_WeaponPoint": weaponPoint = t; break;
                    case "L_Foot": lFoot = t; break;
                    case "R_Foot": rFoot = t; break;
                    case "Spine1": spineBase = t; break;
                    case "Spine2": spine[0] = t; break;
                    case "Spine3": spine[1] = t; break;
                    case "Spine4": spine[2] = t; break;
                }
                if (t.name == "ChamberCardTrap") trapCard = t.gameObject;
                if (t.name == "ChamberCardTeleport") teleportCard = t.gameObject;
                if (t.name == "ChamberHeadhunter") pistolGrip = t;
                if (t.name == "MuzzleHeadhunter") pistolMuzzle = t;
                // Every transform named with the ChamberTourDeForce prefix, plus its muzzle, joins
                // rifleParts so they all move together. Only the exact name becomes the grip
                // pivot.
                if (t.name.StartsWith("ChamberTourDeForce", StringComparison.Ordinal) || t.name == "MuzzleTourDeForce")
                {
                    rifleParts.Add(t);
                    if (t.name == "ChamberTourDeForce") rifleGrip = t;
                }
            }
            Transform muzzle = rifleParts.Find(p => p.name == "MuzzleTourDeForce");
            if (rifleGrip && muzzle)
            {
                // Example: if the muzzle sits at (0.02, -0.01, 0.5) in grip space, the barrel axis
                // becomes (0, 0, 1), and the up reference becomes the off-axis residual (0.02,
                // -0.01, 0) normalized.
                Vector3 barrel = rifleGrip.InverseTransformPoint(muzzle.position);
                rifleBarrelLocal = DominantAxis(barrel);
                rifleUpLocal = (barrel - Vector3.Project(barrel, rifleBarrelLocal)).normalized;
            }
            if (pistolGrip && pistolMuzzle)
            {
                // Only the inverse rotation is applied, so the grip's scale does not distort this
                // direction. Only its dominant axis is kept.
                pistolBarrelLocal = DominantAxis(Quaternion.Inverse(pistolGrip.rotation) * (pistolMuzzle.position - pistolGrip.position));
            }

            if (animator)
            {
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    // The flags are combined with |=, so a single matching parameter anywhere sets
                    // them. The parameter must also be of Bool type.
                    hasSprint |= p.nameHash == SprintHash && p.type == AnimatorControllerParameterType.Bool;
                    hasRifle |= p.nameHash == RifleHash && p.type == AnimatorControllerParameterType.Bool;
                    hasTurning |= p.nameHash == TurningHash && p.type == AnimatorControllerParameterType.Bool;
                }
            }
        }

        /// <summary>
        /// Returns the signed unit axis of the largest-magnitude component, with ties going to x
        /// and then y. For example, (0.3, -0.8, 0.1) gives (0, -1, 0). A zero vector gives (1, 0,
        /// 0), because Mathf.Sign(0) is 1.
        /// </summary>
        private static Vector3 DominantAxis(Vector3 m)
        {
            int i = Mathf.Abs(m.x) >= Mathf.Abs(m.y) && Mathf.Abs(m.x) >= Mathf.Abs(m.z) ? 0 : Mathf.Abs(m.y) >= Mathf.Abs(m.z) ? 1 : 2;
            Vector3 axis = Vector3.zero;
            axis[i] = Mathf.Sign(m[i]);
            return axis;
        }

        private void LateUpdate()
        {
            // When the animator is disabled, the bones are not being re-posed from the clips each
            // frame, so these relative rotations are skipped.
            if (animator && !animator.enabled)
            {
                return;
            }
            if (animator)
            {
                if (ProceduralRunLean) ApplyRunLean();

                // AimSpine must run before HoldRifle, because ApplyRifleFix reads the aimForward
                // it computes during this pass.
                AimSpine();
                AimPistolArm();
                HoldRifle();
            }
            if (!ProceduralSprintArms || !animator || !hasSprint || !lShoulder || !lElbow || !lHand ||
                !rShoulder || !rElbow || !rHand || !lFoot || !rFoot)
            {
                return;
            }

            // Sprint arms apply only while the rifle is not equipped.
            bool sprinting = animator.GetBool(SprintHash) && (!hasRifle || !animator.GetBool(RifleHash));
            armWeight = Mathf.MoveTowards(armWeight, sprinting ? 1f : 0f, Time.deltaTime / ArmFadeSeconds);
            if (armWeight <= 0f)
            {
                return;
            }
            Vector3 forward = transform.forward;
            Vector3 right = transform.right;
            Vector3 down = -transform.up;
            // The cosmetic cadence comes from the real feet: stride is the forward
            // distance between the two feet, so one swing per stride keeps the arms
            // opposed to the legs at any speed.
            float stride = Vector3.Dot(rFoot.position - lFoot.position, forward);
            float swing = ChamberKit.ArmSwing(stride);
            // The left arm swings outward along -right with +swing, and the right arm along +right
            // with -swing, so the two arms stay opposed.
            PoseArm(lShoulder, lElbow, lHand, swing, -right, forward, right, down);
            PoseArm(rShoulder, rElbow, rHand, -swing, right, forward, right, down);
        }

        private void ApplyRunLean()
        {
            if (!spineBase || Time.deltaTime <= 0f)
            {
                return;
            }
            // On the first frame, lastPosition is still zero, so the velocity is huge and the 20
            // units-per-second guard below zeroes it.
            Vector3 velocity = (transform.position - lastPosition) / Time.deltaTime;
            lastPosition = transform.position;
            float forwardSpeed = Vector3.Dot(Vector3.ProjectOnPlane(velocity, transform.up), transform.forward);
            if (velocity.sqrMagnitude > 20f * 20f)
            {
                forwardSpeed = 0f; // teleports read as an infinite acceleration frame
            }
            // Example: a forward speed of 3.5 gives Clamp01(0.5) × 4 = 2 degrees. Backward motion
            // clamps to 0.
            float target = Mathf.Clamp01(forwardSpeed / LeanFullSpeed) * LeanMaxDegrees;
            // The lean changes by at most 40 degrees per second, and it is pitched about body
            // right on top of this frame's animated spine rotation.
            lean = Mathf.MoveTowards(lean, target, 40f * Time.deltaTime);
            spineBase.rotation = Quaternion.AngleAxis(lean, transform.right) * spineBase.rotation;
        }

        /// <summary>
        /// Measures the yaw and pitch of the aim ray relative to the body and smooths them. It
        /// feeds the smoothed values to the animator and folds the weighted angles into aimForward.
        /// </summary>
        private void AimSpine()
        {
            // Resetting this first means any early return leaves the rifle aimed along the body's
            // forward.
            aimForward = transform.forward;
            if (!characterModel)
            {
                characterModel = GetComponent<CharacterModel>();
            }
            CharacterBody body = characterModel ? characterModel.body : null;
            bool sprinting = hasSprint && animator.GetBool(SprintHash);
            bool valid = body && body.inputBank && spine[0] && spine[1] && spine[2];
            bool wantBaseLook = sprinting && body && !body.shouldAim;
            // The weight climbs only when the body, its inputBank and all three spine bones exist.
            // Otherwise it fades out over 0.2 s.
            aimWeight = Mathf.MoveTowards(aimWeight, valid ? 1f : 0f, Time.deltaTime / AimFadeSeconds);
            if (!body || !body.inputBank || aimWeight <= 0f)
            {
                return;
            }
            Vector3 up = transform.up;
            Vector3 aim = body.inputBank.aimDirection;
            Vector3 horizontal = Vector3.ProjectOnPlane(aim, up);
            // An aim almost parallel to body up has no usable heading, so the previous smoothed
            // angles are kept.
            if (horizontal.sqrMagnitude < 0.000001f)
            {
                return;
            }
            float yawLimit = wantBaseLook ? SprintLookLimit : AimYawLimit;
            float pitchLimit = wantBaseLook ? SprintLookLimit : AimPitchLimit;
            // Example: an aim 60 degrees right of facing is clamped to 45, or to 20 while
            // sprint-looking.
            float yaw = Mathf.Clamp(Vector3.SignedAngle(transform.forward, horizontal, up), -yawLimit, yawLimit);
            smoothYaw = Mathf.SmoothDamp(smoothYaw, yaw, ref smoothYawVelocity, AimSmoothSeconds);
            yaw = smoothYaw;
            // The axis is Cross(horizontal, up), so an aim above the horizon gives a positive
            // pitch.
            float pitch = Mathf.Clamp(Vector3.SignedAngle(horizontal, aim, Vector3.Cross(horizontal, up)),
                -pitchLimit, pitchLimit);
            smoothPitch = Mathf.SmoothDamp(smoothPitch, pitch, ref smoothPitchVelocity, AimSmoothSeconds);
            pitch = smoothPitch;
            // The animator receives the unweighted smoothed angles. Only aimForward is scaled by
            // aimWeight.
            animator.SetFloat(AimYawHash, yaw);
            animator.SetFloat(AimPitchHash, pitch);
            yaw *= aimWeight;
            pitch *= aimWeight;
            Vector3 yawed = Quaternion.AngleAxis(yaw, up) * transform.right;
            // Example: with yaw 30 and pitch 10 at full weight, the forward turns 30 degrees about
            // up and then rises 10 degrees about the already-turned right axis.
            aimForward = Quaternion.AngleAxis(-pitch, yawed) * (Quaternion.AngleAxis(yaw, up) * transform.forward);
        }

        private void HoldRifle()
        {
            if (lobby)
            {
                SetRifleRenderers(true);
                return;
            }
            bool visible = rifleGrip && rifleGrip.gameObject.activeInHierarchy;
            // This runs only on the frame the rifle reappears, and only once a rest pose has been
            // recorded.
            if (visible && !rifleWasVisible && rifleRestPos != null)
            {
                // Weapon swaps toggle the rig off and back on between corrections.
                // Put every part back at its idle transform, or at the cached
                // correction for the same tune, or the correction below compounds
                // on top of itself.
                string current = RifleTuneKey();
                bool cached = rifleFixPos != null && current == rifleFixTune;
                for (int i = 0; i < rifleParts.Count; i++)
                {
                    rifleParts[i].localPosition = cached ? rifleFixPos[i] : rifleRestPos[i];
                    rifleParts[i].localRotation = cached ? rifleFixRot[i] : rifleRestRot[i];
                }
                // A cached same-tune correction lands immediately.
                rifleCorrected = cached;
            }
            // Pre-compute the correction so the first frame the rifle shows is
            // already aimed.
            if (visible && rifleFixPos == null && rifleUpLocal != Vector3.zero)
            {
                // If no XIdle clip exists, nothing is cached here, and this is tried again on
                // every visible frame.
                PrecomputeRifleFix();
            }
            // The scope hides the rifle, for the local player only.
            CharacterBody body = characterModel ? characterModel.body : null;
            bool scoped = hasRifle && animator.GetBool(ScopedHash) && body && body.hasEffectiveAuthority;
            // Hidden while it waits for its correction, and while scoped.
            SetRifleRenderers((!visible || rifleCorrected || rifleUpLocal == Vector3.zero) && !scoped);
            rifleWasVisible = visible;
            if (rifleCorrected || !visible || rifleUpLocal == Vector3.zero)
            {
                return;
            }
            // As a fallback, the live correction waits until UpperBody is settled in RifleIdle, is
            // not transitioning, and has reached at least 20% of its normalized time.
            int upperBodyLayer = animator.GetLayerIndex("UpperBody");
            if (upperBodyLayer < 0 || animator.IsInTransition(upperBodyLayer) ||
                !animator.GetCurrentAnimatorStateInfo(upperBodyLayer).IsName("RifleIdle") ||
                animator.GetCurrentAnimatorStateInfo(upperBodyLayer).normalizedTime < 0.2f)
            {
                return;
            }
            ApplyRifleFix();
        }

        // Turns every rifle part about the grip so the barrel runs along the aim
        // ray, 5 degrees nose-down, plus the configured yaw, pitch and roll tune.
        private void ApplyRifleFix()
        {
            // The rest pose is recorded once, before the first rotation, so later resets undo
            // every correction.
            if (rifleRestPos == null)
            {
                rifleRestPos = rifleParts.ConvertAll(t => t.localPosition).ToArray();
                rifleRestRot = rifleParts.ConvertAll(t => t.localRotation).ToArray();
            }
            rifleCorrected = true;
            // A missing config entry counts as 0 degrees.
            float yawTune = ChamberKitConfig.RifleYaw?.Value ?? 0f;
            float pitchTune = ChamberKitConfig.RiflePitch?.Value ?? 0f;
            float rollTune = ChamberKitConfig.RifleRoll?.Value ?? 0f;
            Vector3 up = transform.up;
            // Cross(up, aim) gives a horizontal axis to the right of the aim. A positive angle
            // about it tips the barrel down, which makes the 5 degree nose-down offset.
            Vector3 yawAxis = Vector3.Cross(up, aimForward).normalized;
            Vector3 aim = Quaternion.AngleAxis(yawTune, up) *
                Quaternion.AngleAxis(RifleDownDegrees + pitchTune, yawAxis) * aimForward;
            Vector3 worldUp = Quaternion.AngleAxis(rollTune, aim) * up;
            Quaternion target = Quaternion.LookRotation(aim, worldUp);
            // This is the rifle's current world frame, built from its barrel and up axes. delta
            // then carries that frame onto target.
            Quaternion current = Quaternion.LookRotation(rifleGrip.TransformDirection(rifleBarrelLocal), rifleGrip.TransformDirection(rifleUpLocal));
            Quaternion delta = target * Quaternion.Inverse(current);
            Vector3 pivot = rifleGrip.position;
            foreach (Transform t in rifleParts)
            {
                // Rotating each part's offset about the grip and premultiplying its rotation moves
                // the rig as one rigid body around the grip.
                t.SetPositionAndRotation(pivot + delta * (t.position - pivot), delta * t.rotation);
            }
            // These are stored as local values so they can be reapplied after the hierarchy is
            // toggled off and on.
            rifleFixPos = rifleParts.ConvertAll(t => t.localPosition).ToArray();
            rifleFixRot = rifleParts.ConvertAll(t => t.localRotation).ToArray();
            rifleFixTune = RifleTuneKey();
            SetRifleRenderers(true);
        }

        // Evaluates the idle clip at sample time mid-bob and applies the correction
        // to that pose through the same pivot math, so the first frame the rifle
        // shows is already aimed. Cost lands at weapon pickup, not every frame.
        private void PrecomputeRifleFix()
        {
            AnimationClip idle = null;
            // The idle clip is looked up by its name, XIdle.
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip && clip.name == "XIdle")
                {
                    idle = clip;
                    break;
                }
            }
            if (!idle)
            {
                return;
            }
            if (rifleRestPos != null)
            {
                // SampleAnimation writes bones but leaves the other transforms
                // where they were, so start the parts from their idle pose.
                for (int i = 0; i < rifleParts.Count; i++)
                {
                    rifleParts[i].localPosition = rifleRestPos[i];
                    rifleParts[i].localRotation = rifleRestRot[i];
                }
            }
            // aimForward is temporarily set to the body's forward, so the cached fix is built for
            // a neutral aim, and it is restored afterward.
            Vector3 held = aimForward;
            aimForward = transform.forward;
            // The clip is sampled at 30% of its length, and the correction is built on that pose.
            idle.SampleAnimation(gameObject, idle.length * 0.3f);
            ApplyRifleFix();
            aimForward = held;
        }

        /// <summary>
        /// Example: yaw 2.5, pitch 0 and roll -1 concatenate to "2.5/0/-1". A change in any value
        /// invalidates the cached fix.
        /// </summary>
        private static string RifleTuneKey()
        {
            return (ChamberKitConfig.RifleYaw?.Value ?? 0f) + "/" +
                   (ChamberKitConfig.RiflePitch?.Value ?? 0f) + "/" +
                   (ChamberKitConfig.RifleRoll?.Value ?? 0f);
        }

        private void HideWeapons(bool hide)
        {
            // The early return means the renderer search and loop run only when the hidden state
            // changes.
            if (hide == weaponsHidden)
            {
                return;
            }
            FindWeaponRenderers();
            // forceRenderingOff, not enabled: SetRifleRenderers owns the enabled
            // flag of the rifle renderers.
            foreach (Renderer r in weaponRenderers)
            {
                if (r)
                {
                    r.forceRenderingOff = hide;
                }
            }
            weaponsHidden = hide;
        }

        private void FindWeaponRenderers()
        {
            // The renderer search runs once, on first use, and includes inactive objects.
            if (weaponRenderers == null)
            {
                weaponRenderers = Array.FindAll(GetComponentsInChildren<Renderer>(true),
                    r => r.name.StartsWith("ChamberHeadhunter", StringComparison.Ordinal) ||
                         r.name.StartsWith("ChamberTourDeForce", StringComparison.Ordinal));
            }
        }

        private void SetRifleRenderers(bool on)
        {
            // The list is built on first call from every renderer under every rifle part.
            if (rifleRenderers == null)
            {
                List<Renderer> list = new List<Renderer>();
                foreach (Transform part in rifleParts)
                {
                    list.AddRange(part.GetComponentsInChildren<Renderer>(true));
                }
                rifleRenderers = list.ToArray();
            }
            foreach (Renderer r in rifleRenderers)
            {
                // Only renderers whose state differs are written.
                if (r && r.enabled != on)
                {
                    r.enabled = on;
                }
            }
        }

        private void AimPistolArm()
        {
            CharacterBody body = characterModel ? characterModel.body : null;
            // The arm rises only while the body should aim and the pistol and its muzzle are
            // active in the hierarchy.
            bool wanted = body && body.inputBank && body.shouldAim && rShoulder && pistolGrip && pistolMuzzle &&
                pistolGrip.gameObject.activeInHierarchy;
            armAimWeight = Mathf.MoveTowards(armAimWeight, wanted ? 1f : 0f,
                Time.deltaTime / (wanted ? ArmAimIn : ArmAimOut));
            // This runs before the weight check, so rest straightening still acts when the arm
            // weight is zero.
            StraightenPistolAtRest(body);

            if (armAimWeight <= 0f || !body || !body.inputBank || !pistolGrip || !pistolMuzzle)
            {
                return;
            }
            Vector3 pistolForward = pistolGrip.TransformDirection(pistolBarrelLocal);
            if (pistolForward.sqrMagnitude < 1e-8f)
            {
                return;
            }
            // This is an ease-out curve: a weight of 0.5 becomes 0.75.
            float eased = 1f - (1f - armAimWeight) * (1f - armAimWeight);
            if (layer >= 0)
            {
                // A gesture layer at full weight drives eased to 0, handing the arm to the gesture
                // clip.
                eased *= 1f - animator.GetLayerWeight(layer);
            }
            if (eased <= 0f)
            {
                return;
            }
            Vector3 rawAim = body.inputBank.aimDirection;
            smoothArmAim = smoothArmAim == Vector3.zero
                ? rawAim
                : Vector3.Slerp(smoothArmAim, rawAim, 1f - Mathf.Exp(-Time.deltaTime / ArmAimSmooth));
            Vector3 aim = smoothArmAim;
            // The shoulder reaches 15 degrees left and 70 right of facing; past
            // either end the nearer limit is held instead.
            Vector3 up = transform.up;
            Vector3 horizontal = Vector3.ProjectOnPlane(aim, up);
            Vector3 facing = Vector3.ProjectOnPlane(transform.forward, up);
            if (horizontal.sqrMagnitude > 1e-6f && facing.sqrMagnitude > 1e-6f)
            {
                // Example: an aim 90 degrees right is clamped to 70, so the aim rotates -20
                // degrees about up.
                float angle = Vector3.SignedAngle(facing, horizontal, up);
                float clamped = Mathf.Clamp(angle, -ArmYawLeft, ArmYawRight);
                if (clamped != angle)
                {
                    aim = Quaternion.AngleAxis(clamped - angle, up) * aim;
                }
            }

            if (rHand)
            {
                // First the shoulder turns so the shoulder-to-hand line runs along the aim. Then
                // the wrist corrects the barrel, whose direction is measured after the shoulder
                // has moved.
                Quaternion arm = Quaternion.FromToRotation(rHand.position - rShoulder.position, aim);
                rShoulder.rotation = Quaternion.Slerp(rShoulder.rotation, arm * rShoulder.rotation, eased);
                Quaternion wrist = Quaternion.FromToRotation(pistolGrip.TransformDirection(pistolBarrelLocal), aim);
                rHand.rotation = Quaternion.Slerp(rHand.rotation, wrist * rHand.rotation, eased);
            }
            else
            {
                // Without a hand bone, the shoulder alone turns to bring the barrel onto the aim.
                Quaternion arm = Quaternion.FromToRotation(pistolForward, aim);
                rShoulder.rotation = Quaternion.Slerp(rShoulder.rotation, arm * rShoulder.rotation, eased);
            }
            // Recoil is layered after the aim, so it rotates the already-aimed arm.
            ApplyKick(aim);
        }

        // Out of aim, the wrist turns the pistol toward the aim ray by up to 25
        // degrees, fading out as the aiming arm takes over.
        private void StraightenPistolAtRest(CharacterBody body)
        {
            if (!body || !body.inputBank || !rHand || !pistolGrip ||
                !pistolGrip.gameObject.activeInHierarchy || weaponsHidden)
            {
                return;
            }
            // The rest weight shrinks both as the arm aim rises and as the gesture layer takes
            // over.
            float rest = 1f - armAimWeight;
            if (layer >= 0)
            {
                rest *= 1f - animator.GetLayerWeight(layer);
            }
            Vector3 current = pistolGrip.TransformDirection(pistolBarrelLocal);
            Vector3 target = body.inputBank.aimDirection;
            float gap = Vector3.Angle(current, target);
            if (rest <= 0f || gap < 0.1f || current.sqrMagnitude < 1e-8f)
            {
                return;
            }
            Quaternion wrist = Quaternion.FromToRotation(current, target);
            // Example: a 50 degree gap gives weight 0.5, which turns about 25 degrees. A 10 degree
            // gap gives weight 1, which aligns fully.
            float weight = Mathf.Min(1f, RestStraightenDegrees / gap) * rest;
            rHand.rotation = Quaternion.Slerp(rHand.rotation, wrist * rHand.rotation, weight);
        }

        // Recoil: peaks a beat after the shot and decays after, scaled by
        // armAimWeight.
        public void Kick()
        {
            // Restarting at 0 replays the envelope from its rise.
            kickAge = 0f;
            armAimWeight = 1f; // the shot fires on the same click that raises the arm
        }

        private void ApplyKick(Vector3 aim)
        {
            if (kickAge < 0f || !rHand)
            {
                return;
            }
            kickAge += Time.deltaTime;
            if (kickAge > KickLength)
            {
                kickAge = -1f;
                return;
            }
            float envelope = kickAge < KickPeakSeconds
                ? Mathf.Sin(90f * kickAge / KickPeakSeconds * Mathf.Deg2Rad)
                : Mathf.Exp(-(kickAge - KickPeakSeconds) / KickDecaySeconds);
            // The axis uses world up, not body up. An aim along world up has no axis, so recoil is
            // skipped that frame.
            Vector3 axis = Vector3.Cross(Vector3.up, aim);
            if (axis.sqrMagnitude < 1e-6f)
            {
                return;
            }
            axis.Normalize();
            // A negative angle about the right-hand axis tips the muzzle upward. The shoulder
            // takes 60% of it and the hand 40%.
            float flip = -KickFlipDegrees * envelope * armAimWeight;
            rShoulder.rotation = Quaternion.AngleAxis(flip * 0.6f, axis) * rShoulder.rotation;
            rHand.rotation = Quaternion.AngleAxis(flip * 0.4f, axis) * rHand.rotation;
        }

        private void SmoothRemoteGrounded()
        {
            if (!characterModel)
            {
                characterModel = GetComponent<CharacterModel>();
            }
            CharacterBody body = characterModel ? characterModel.body : null;
            // Smoothing applies only to bodies this client does not control, where the replicated
            // grounded state can flicker.
            if (!body || body.hasEffectiveAuthority || !body.characterMotor || !animator || !animator.isActiveAndEnabled)
            {
                return;
            }
            bool raw = body.characterMotor.isGrounded;
            if (raw != lastRawGrounded)
            {
                groundedFlips++;
                lastRawGrounded = raw;
            }
            // Example: raw reads false for 0.1 s and then true again, so the age resets and the
            // animator stays grounded. If it stays false for 0.15 s, the animator switches.
            groundedChangeAge = raw == remoteGrounded ? 0f : groundedChangeAge + Time.deltaTime;
            if (groundedChangeAge >= RemoteGroundedHold)
            {
                remoteGrounded = raw;
                groundedChangeAge = 0f;
            }
            animator.SetBool(GroundedHash, remoteGrounded);
            // The flips are counted over 10 s windows, and a line is logged only if some occurred.
            if (Time.time >= groundedLogAt)
            {
                if (groundedFlips > 0 && groundedLogAt > 0f)
                {
                    CharacterMaster master = body.master;
                    ChamberSkills.Log?.LogInfo("[Chamber] remote Chamber " +
                                               (master ? master.name : body.name) +
                                               ": isGrounded flipped " + groundedFlips +
                                               " times in 10 s (smoothed for the animator)");
                }
                groundedFlips = 0;
                groundedLogAt = Time.time + 10f;
            }
        }

        private void PoseArm(Transform shoulder, Transform elbow, Transform hand,
                             float swing, Vector3 outward, Vector3 forward, Vector3 right, Vector3 down)
        {
            // The upper arm points down, rotated by the swing about right and pushed slightly
            // outward.
            Vector3 upper = (Quaternion.AngleAxis(-swing, right) * down + outward * 0.12f).normalized;
            Aim(shoulder, elbow.position - shoulder.position, upper);

            // A real arm holds its elbow bent on the way back, not straight behind
            // the body.
            float flexion = 80f + Mathf.Max(0f, swing) * 0.5f;
            Vector3 lower = Quaternion.AngleAxis(-(swing + flexion), right) * down;
            Aim(elbow, hand.position - elbow.position, lower);
        }

        // Rotates the bone so its current direction to its child aligns with
        // target; setting .rotation carries every descendant along. Fading the
        // rotation (not the position) keeps the bind offset while animations run.
        private void Aim(Transform bone, Vector3 current, Vector3 target)
        {
            Aim(bone, current, target, armWeight);
        }

        private static void Aim(Transform bone, Vector3 current, Vector3 target, float weight)
        {
            // A near-zero current direction has no defined rotation, so the bone is left as posed.
            if (current.sqrMagnitude < 1e-8f)
            {
                return;
            }
            Quaternion full = Quaternion.FromToRotation(current, target) * bone.rotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, full, weight);
        }
        
        private void Update()
        {
            if (lobby)
            {
                return;
            }
            SmoothRemoteGrounded();
            // Cards replace the weapons while held and into the first frames of
            // their throw.
            bool arriving = animator && animator.isActiveAndEnabled &&
                            animator.GetCurrentAnimatorStateInfo(0).shortNameHash == ArriveHash;
            int gestureState = layer >= 0 && animator && animator.isActiveAndEnabled ? animator.GetCurrentAnimatorStateInfo(layer).shortNameHash : 0;
            float gestureTime = gestureState != 0 ? animator.GetCurrentAnimatorStateInfo(layer).normalizedTime : 0f;
            bool trapThrowing = gestureState == TrapThrowHash;
            bool anchorThrowing = gestureState == AnchorThrowHash;
            // A card shows while its hold state plays, or during its throw until the normalized
            // time reaches the release fraction from ChamberKit.
            bool trapCard = gestureState == TrapCardHash || (trapThrowing && gestureTime < ChamberKit.TrapCardRelease);
            bool teleportCard = gestureState == AnchorCardHash || (anchorThrowing && gestureTime < ChamberKit.AnchorCardRelease);
            if (this.trapCard && this.trapCard.activeSelf != trapCard)
            {
                this.trapCard.SetActive(trapCard);
            }
            if (this.teleportCard && this.teleportCard.activeSelf != teleportCard)
            {
                this.teleportCard.SetActive(teleportCard);
            }
            HideWeapons(arriving || trapCard || teleportCard || trapThrowing || anchorThrowing);
            if (upperLayer >= 0 && animator && animator.isActiveAndEnabled)
            {
                // The upper body fades out over 0.15 s during arrival and back in afterward.
                // Update sets the aim layer to aimWeight × upperWeight.
                upperWeight = Mathf.MoveTowards(upperWeight, arriving ? 0f : 1f, Time.deltaTime / UpperFadeSeconds);
                animator.SetLayerWeight(upperLayer, upperWeight);
                if (aimLayer >= 0)
                {
                    animator.SetLayerWeight(aimLayer, aimWeight * upperWeight);
                }
            }

            if (layer < 0 || !animator || !animator.isActiveAndEnabled)
            {
                return;
            }
            bool empty = animator.GetCurrentAnimatorStateInfo(layer).shortNameHash == EmptyHash;
            // During a transition, the destination state decides whether the layer is heading to
            // Empty.
            if (animator.IsInTransition(layer))
            {
                empty = animator.GetNextAnimatorStateInfo(layer).shortNameHash == EmptyHash;
            }
            if (hasTurning && Time.deltaTime > 0f)
            {
                // Measures the actual turn rate of the visual facing rather than the rotator's
                // intent, so the pivot plays on the smoothed turn and not the raw mouse input.
                float yaw = transform.eulerAngles.y;
                // DeltaAngle wraps, so a yaw going from 359 to 1 reads as +2 degrees rather than
                // -358.
                float rate = Mathf.DeltaAngle(lastYaw, yaw) / Time.deltaTime;
                float rateMagnitude = Mathf.Abs(rate);
                lastYaw = yaw;
                if (rateMagnitude > 90f)
                {
                    // While a turn is held, the blend weight eases toward the new side
                    // rather than snapping.
                    turnDirection = turnHold > 0f
                        ? Mathf.MoveTowards(turnDirection, Mathf.Sign(rate), TurnBlendPerSecond * Time.deltaTime)
                        : Mathf.Sign(rate);
                }
                // Any frame faster than 90 degrees per second re-arms a 0.25 s hold. Otherwise the
                // hold counts down to 0.
                turnHold = rateMagnitude > 90f ? 0.25f : Mathf.Max(0f, turnHold - Time.deltaTime);
                animator.SetFloat(TurnDirectionHash, turnDirection);
                animator.SetBool(TurningHash, turnHold > 0f);
            }
            float weight = animator.GetLayerWeight(layer);
            float target = empty ? 0f : 1f;
            // The weight is asymmetric: a non-Empty gesture snaps it to 1 at once, and it fades to
            // 0 over 0.15 s.
            weight = target > weight ? 1f : Mathf.MoveTowards(weight, 0f, Time.deltaTime / FadeSeconds);
            animator.SetLayerWeight(layer, weight);
        }
    }
}
