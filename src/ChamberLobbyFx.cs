/*
 * Drives a lobby montage's effects from the animator, once per LateUpdate. MontageTime maps the
 * three lobby states onto one montage clock in seconds. LateUpdate then uses that clock to pin the
 * root to a foot, switch rifle and pistol renderers, show the card, pose the rifle, fade the
 * tattoo, swap rifle materials for a dissolve, and fire timed cues through Once. Start must run
 * first, because it finds bones and renderers by name and builds the rifle frame that the spawns
 * and aiming rely on. When the clock jumps back, the fired-cue set and the pick sound are reset,
 * so a replayed montage runs its cues again.
 */
using System;
using System.Collections.Generic;
using ChamberMod.Skills;
using UnityEngine;

namespace ChamberMod
{
    // Lobby montage effects: follows the animator's montage time, hides and
    // dissolves the rifle, shows the tattoo and the card, spawns the bundled Vfx
    // on cue, plays the pick sound in step and fires one beam down the barrel.
    // Sits on the stance root.
    internal sealed class ChamberLobbyFx : MonoBehaviour
    {
        /// <summary>
        /// These hashes are compared with shortNameHash in MontageTime. A state whose name differs
        /// from these gives a clock of -1, and LateUpdate then does nothing.
        /// </summary>
        static readonly int Shot1Hash = Animator.StringToHash("LobbyShot1");
        static readonly int Shot2Hash = Animator.StringToHash("LobbyShot2");
        static readonly int IdleHash = Animator.StringToHash("LobbyIdle");
        static readonly Color Gold = new Color(1f, 0.83f, 0.44f, 1f);
        /// <summary>
        /// These are the offsets that join the clips into one clock. The first clip is clamped at
        /// 3.2 s, the second clip starts at 3.2 s and the idle starts at 8.6333 s, so the idle at
        /// normalizedTime 0 reads 8.6333.
        /// </summary>
        const float Shot1Length = 3.2f, Shot2Start = 3.2f, IdleStart = 8.6333f;
        /// <summary>
        /// Spawn divides the root's lossy Y scale by this to get a factor of 1 at the default
        /// scale. It also multiplies offsets by it, so centimetres become world units at the
        /// model's size.
        /// </summary>
        const float VfxUnit = 0.010726014f;   // Vfx prefabs work in cm; root scale 0.0107

        Animator animator;
        Transform skeleton, head, muzzle, rifleGrip, cardBone, weaponHand, weaponPoint, scope, headFrame, cardFrame, rifleFrame,
            lHand, rHand;
        Renderer[] rifle, pistol;
        Renderer tattoo;
        Material tattooMaterial;
        Transform titleCard;
        /// <summary>
        /// These are montage seconds. From 4.438 until 5.35 the rifle is forced visible in
        /// LateUpdate, and after 5.35 it is hidden.
        /// </summary>
        const float GunGlowStart = 4.438f, GunDissolveStart = 4.95f, GunDissolveEnd = 5.35f;
        const float EnergyStart = 5.0f, EnergyEnd = 5.6f, BurnInAt = 5.3f;
        Material gunDissolve, gunDissolveGlow, rifleGlowHot;
        Material[][] rifleMaterials;
        ParticleSystem energy;
        ParticleSystem.Particle[] energyParticles;
        GameObject trademarkCard;
        /// <summary>
        /// anchorFoot is the right foot's place in the base frame, recorded during the first clip.
        /// heldMove is the horizontal slide that is kept once the foot has settled.
        /// </summary>
        Vector3 skeletonPosition, anchorFoot, heldMove;
        Quaternion skeletonRotation;
        bool footSettled;
        /// <summary>
        /// appliedMove is the slide used last frame. It is subtracted from the foot reading, so the
        /// root's own move doesn't feed back into the anchor.
        /// </summary>
        Vector3 basePosition, appliedMove;
        Transform anchorFootBone, muzzleTip;

        /// <summary>
        /// Starting at -1 means the first montage frame can never look like a rewind.
        /// </summary>
        float lastTime = -1f;
        Quaternion baseRotation = Quaternion.identity;
        /// <summary>
        /// These are the ids of cues already fired in this run. Once adds to the set, and a rewind
        /// clears it.
        /// </summary>
        readonly HashSet<int> fired = new HashSet<int>();

        /// <summary>
        /// This is the real time at which the sound would have started had it begun exactly on its
        /// cue. The drift check in LateUpdate measures against it.
        /// </summary>
        float pickRealStart;
        const float PickSoundAt = 0.3667f;
        /// <summary>
        /// The shot at 1.53 falls inside the first clip. The card effect at 7.95 starts before the
        /// card itself shows at 8.25.
        /// </summary>
        const float ShotAt = 1.53f, CardAppears = 8.25f, CardBurnAt = 7.95f;
        GameObject pickSound;

        void Start()
        {
            // The Animator must be on this same object. If it is missing, MontageTime returns -1
            // every frame and nothing happens.
            animator = GetComponent<Animator>();
            var rifleRenderers = new List<Renderer>();
            var pistolRenderers = new List<Renderer>();
            // Inactive children are included, so hidden objects such as the card and the tattoo
            // are still found. If two objects share a name, the later one overwrites the field.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                switch (child.name)
                {
                    case "TP_Deadeye_S0_Skelmesh.ao": skeleton = child; break;
                    case "Head": head = child; break;
                    case "R_Foot": anchorFootBone = child; break;
                    case "RifleMuzzleTip": muzzleTip = child; break;
                    case "MuzzleTourDeForce": muzzle = child; break;
                    case "ChamberTourDeForce": rifleGrip = child; break;
                    case "L_WeaponMaster": cardBone = child; break;
                    case "R_WeaponPoint": weaponPoint = child; break;
                    // R_Hand fills two fields: weaponHand for the in-hand test and rHand for the
                    // shoulder frame.
                    case "R_Hand": weaponHand = child; rHand = child; break;
                    case "L_Hand": lHand = child; break;
                    case "ChamberLobbyTattoo": tattoo = child.GetComponent<Renderer>(); break;
                    case "ChamberLobbyCard": titleCard = child; break;
                    case "ChamberCardTrap": trademarkCard = child.gameObject; break;
                    case "ScopeTourDeForce": scope = child; break;
                    // VfxFrame objects are told apart by their parent's name. A VfxFrame under any
                    // other parent is ignored.
                    case "VfxFrame":
                        if (child.parent.name == "ChamberLobbyTattoo") headFrame = child;
                        if (child.parent.name == "ChamberCardTrap") cardFrame = child;
                        break;
                }
                var renderer = child.GetComponent<Renderer>();
                // Renderers are collected by name prefix, apart from the switch above. So the
                // ChamberTourDeForce object itself is both rifleGrip and one of the rifle
                // renderers if it carries a renderer.
                if (renderer != null && child.name.StartsWith("ChamberTourDeForce", StringComparison.Ordinal)) rifleRenderers.Add(renderer);
                if (renderer != null && child.name.StartsWith("ChamberHeadhunter", StringComparison.Ordinal)) pistolRenderers.Add(renderer);
            }
            rifle = rifleRenderers.ToArray();
            pistol = pistolRenderers.ToArray();
            // The base pose is taken only when the skeleton is found. Otherwise basePosition stays
            // zero and baseRotation identity, and LateUpdate skips the foot-anchoring block.
            if (skeleton != null)
            {
                skeletonPosition = skeleton.localPosition;
                skeletonRotation = skeleton.localRotation;
                baseRotation = transform.localRotation;
                basePosition = transform.localPosition;
            }
            // The card is reparented with its local pose kept, so from here on it rides the
            // L_WeaponMaster bone.
            if (trademarkCard != null && cardBone != null) trademarkCard.transform.SetParent(cardBone, false);
            if (rifleGrip != null)
            {
                // This frame is a child of the grip. AimRifleFrame turns it each frame, and the
                // scope-parts effect spawns on it.
                rifleFrame = new GameObject("VfxFrameRifle").transform;
                rifleFrame.SetParent(rifleGrip, false);
            }
        }

        // which montage moment is playing, in montage seconds; negative while another
        // clip or the idle is on
        float MontageTime()
        {
            if (animator == null || !animator.isActiveAndEnabled) return -1f;
            // During a transition the incoming state is read, so the clock switches to the next
            // clip as soon as blending begins.
            var state = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            // Clamping keeps a lingering first clip from reading past the second clip's start. For
            // example, normalizedTime 1.2 on a 3.2 s clip gives 3.84, which is clamped to 3.2.
            if (state.shortNameHash == Shot1Hash) return Mathf.Min(state.normalizedTime * state.length, Shot1Length);
            if (state.shortNameHash == Shot2Hash) return Shot2Start + state.normalizedTime * state.length;
            // For example, the idle at normalizedTime 0.5 of a 2 s clip gives 8.6333 + 1 = 9.6333.
            if (state.shortNameHash == IdleHash) return IdleStart + state.normalizedTime * state.length;
            return -1f;
        }

        void LateUpdate()
        {
            float t = MontageTime();
            if (t < 0f) return;
            // A drop of more than 0.5 s counts as a restart, and smaller jitter does not. For
            // example, lastTime 9.0 followed by t 0.1 clears the fired cues.
            if (t + 0.5f < lastTime)
            {
                fired.Clear();
                // Removing the sound here lets cue 6 start it afresh on the replay.
                if (pickSound != null) Destroy(pickSound);
            }
            if (skeleton != null)
            {
                // During the first shot the right foot's place is recorded; after it the
                // root slides so that foot stays where it was, until the animator has
                // settled, and that slide is then kept.
                Vector3 footDrift = anchorFootBone != null ? BasePoint(anchorFootBone.position) - appliedMove : Vector3.zero;
                Vector3 move = heldMove;
                if (t < Shot1Length)
                {
                    // The anchor is rewritten every frame of the first clip, so the value from its
                    // last frame is the one that is held.
                    anchorFoot = footDrift;
                    heldMove = move = Vector3.zero;
                    footSettled = false;
                }
                else if (!footSettled)
                {
                    // Only the horizontal part is kept. For example, an anchor of (0.1, 0, 0.2)
                    // and a drift of (0.3, 0.05, 0.2) give a move of (-0.2, 0, 0) in the base
                    // frame.
                    heldMove = move = Vector3.ProjectOnPlane(anchorFoot - footDrift, Vector3.up);
                    // The first frame after the first clip that is not in a transition freezes
                    // heldMove. From then on the root keeps that slide for the rest of the run.
                    footSettled = !animator.IsInTransition(0) && t > Shot1Length;
                }
                appliedMove = move;
                // The position is always rebuilt from basePosition, so slides never accumulate.
                // The move is turned from the base frame into the parent's frame by baseRotation.
                transform.localPosition = basePosition + baseRotation * move;
            }

            // the rifle shows while it sits in the hand, and from the glow until it has dissolved
            float scale = transform.lossyScale.y / 0.0107f;
            // Before the glow, the rifle shows only while R_WeaponPoint is within 0.4 × scale of
            // R_Hand. From 4.438 to 5.35 it always shows, and from 5.35 on it never does. The
            // pistol is hidden on every montage frame.
            bool gunInHands = t < GunDissolveEnd &&
                (t >= GunGlowStart
                    || (weaponPoint != null && weaponHand != null && (weaponPoint.position - weaponHand.position).magnitude < 0.4f * scale));
            foreach (Renderer renderer in pistol)
                if (renderer != null) renderer.forceRenderingOff = true;
            foreach (Renderer renderer in rifle)
                if (renderer != null) renderer.forceRenderingOff = !gunInHands;

            // the trademark card only belongs to the shooting moment
            if (trademarkCard != null)
            {
                // The card is on from 8.25 onward and off before that, including after a rewind.
                // SetActive is called only when the state actually changes.
                bool cardUp = t >= CardAppears;
                if (trademarkCard.activeSelf != cardUp) trademarkCard.SetActive(cardUp);
            }
            if (titleCard != null && titleCard.gameObject.activeSelf) titleCard.gameObject.SetActive(false);
            UpdateTattoo(t);
            // Order matters here. RestOnLeftHand turns the gun first, KeepSightsUp then rolls it
            // about the resulting barrel, and the dissolve reads the pose that results.
            AimRifleFrame();
            // The weight ramps from 0 to 1 between 3.2 and 3.35, holds, then falls to 0 between
            // 3.65 and 3.85. For example, at t = 3.75 it is 1 × 0.5 = 0.5.
            RestOnLeftHand(scale, Mathf.Clamp01((t - Shot1Length) / 0.15f) * Mathf.Clamp01((3.85f - t) / 0.2f));
            KeepSightsUp();
            UpdateRifleToTattoo(t, scale);

            // Cue 0 has a time of 0, so it fires on the first montage frame of each run. Each cue
            // has its own id in the fired set.
            Once(t, 0, 0f, () => Spawn("Deadeye_Rifle_ADS_CS_Parts", rifleFrame, scope, Vector3.zero, new Vector3(90f, 0f, 0f), 0.09f));
            Once(t, 2, BurnInAt, () => NoBalls(Spawn("Deadeye_HeadTattoo_BurnIn", headFrame, null, Vector3.zero, Vector3.zero, 1.4f)));
            // The despawn effect is unparented after it spawns, so it stays where it appeared
            // while the rig moves on.
            Once(t, 3, GunGlowStart, () => ThinStreaks(Spawn("Deadeye_XWeapon_DeSpawn1", ShoulderFrame(), null, Vector3.zero, Vector3.zero, 1f, detach: true)));
            Once(t, 5, CardBurnAt, () => SolidRings(Spawn("DE_TP_Card_CS_VFX", CardUpFrame(), null, Vector3.zero, Vector3.zero, 0.18f)));
            // t is passed on so that a frame arriving late after the cue skips into the clip by
            // the same amount.
            Once(t, 6, PickSoundAt, () => StartPickSound(t));
            // This compares the montage time elapsed since the cue with the real time elapsed
            // since pickRealStart. For example, t = 2.0 means 1.633 s past the cue; if only 1.75 s
            // of real time has passed, the gap is 0.117 s, which exceeds 0.08, so the sound
            // restarts with a fresh skip.
            if (pickSound != null && t > PickSoundAt && Mathf.Abs(Time.realtimeSinceStartup - pickRealStart - (t - PickSoundAt)) > 0.08f)
            {
                ChamberModelProbe.Log?.LogInfo($"[Chamber] lobby pick sound drifted {Time.realtimeSinceStartup - pickRealStart - (t - PickSoundAt):F2} s, restarting");
                Destroy(pickSound);
                StartPickSound(t);
            }
            Once(t, 7, ShotAt, FireBeam);
            UpdateRingSweeps(t);
            // The card frame keeps following the card until 8.6 and then stays where it was.
            if (cardUpFrame != null && t < 8.6f) CardUpFrame();
            // lastTime is only written while the montage plays, so a rewind is judged against the
            // last montage time, not against frames spent outside it.
            lastTime = t;
        }

        /// <summary>
        /// This stops the pick sound along with the component, as the rewind path does on a
        /// restart.
        /// </summary>
        void OnDestroy() { if (pickSound != null) Destroy(pickSound); }

        // Started with a skip of however far this frame has slipped past the cue,
        // so the sound stays in step with the montage.
        void StartPickSound(float t)
        {
            // The last argument is the skip in seconds, which keeps the clip in step with a late
            // start.
            pickSound = ChamberAudio.Play("chamber_pick", transform.position, 1f, null, t - PickSoundAt);
            ChamberModelProbe.Log?.LogInfo($"[Chamber] lobby pick sound at montage {t:F2} s (skip {t - PickSoundAt:F2} s): {(pickSound != null ? "playing" : "NOT started")}");
            // pickRealStart is back-dated by the skip, so the drift check compares the same span
            // on both clocks.
            pickRealStart = Time.realtimeSinceStartup - (t - PickSoundAt);
        }

        // One beam from the rifle's end along the barrel, up to whatever it hits
        // within 60 m.
        void FireBeam()
        {
            // Without a grip mesh no beam is drawn. Cue 7 is already marked fired, so it is not
            // retried in this run.
            var mesh = rifleGrip != null ? rifleGrip.GetComponent<MeshFilter>() : null;
            if (mesh == null || mesh.sharedMesh == null) return;
            var bounds = mesh.sharedMesh.bounds;
            // This is the index of the longest bounds axis. Ties go to x first, then y.
            int along = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0 : bounds.size.y >= bounds.size.z ? 1 : 2;
            var barrelSide = bounds.center;
            // The barrel end is taken on the side where the bounds centre lies. For example, a
            // centre x of 0.3 picks max x.
            barrelSide[along] = bounds.center[along] >= 0f ? bounds.max[along] : bounds.min[along];
            // RifleMuzzleTip where the model has it, else the barrel end of the grip mesh
            Vector3 origin = muzzleTip != null ? muzzleTip.position : rifleGrip.TransformPoint(barrelSide);
            Vector3 direction = Barrel();
            Vector3 impactPoint;
            // The ray starts 5 cm along the barrel, so surfaces closer than that are not hit. It
            // tests every layer and ignores triggers. On a miss the beam ends 60 m out.
            impactPoint = Physics.Raycast(origin + direction * 0.05f, direction, out var hit, 60f, ~0, QueryTriggerInteraction.Ignore)
                ? hit.point : origin + direction * 60f;
            ChamberTdfTracer.Spawn(origin, impactPoint, 1f, 1f);
            ChamberModelProbe.Log?.LogInfo($"[Chamber] lobby shot from {(muzzleTip != null ? "RifleMuzzleTip" : "rifle bounds")} {origin}, barrel {direction}");
        }

        void Once(float t, int id, float at, Action act)
        {
            // Because the test is t >= at, a frame that overshoots a cue still fires it.
            // HashSet.Add returning false stops any repeat until the set is cleared.
            if (t >= at && fired.Add(id)) act();
        }

        // The head tattoo: fades in, with a gold flare while the rifle's energy
        // links to it, drawn in the teleport effect's particle material without
        // its textures.
        void UpdateTattoo(float t)
        {
            if (tattoo == null) return;
            // For example, at t = 5.45, linking = sin(0.5π) = 1 and showing = 0.29 / 0.74 ≈ 0.39,
            // so amount is 1.
            const float linkAt = 5.2f, linkEnd = 5.7f, tattooAt = 5.16f, tattooFull = 5.9f;
            float linking = t >= linkAt && t < linkEnd ? Mathf.Sin((t - linkAt) / (linkEnd - linkAt) * Mathf.PI) : 0f;
            float showing = Mathf.Clamp01((t - tattooAt) / (tattooFull - tattooAt));
            float amount = Mathf.Max(linking, showing);
            // The renderer is off before 5.16. From 5.9 onward showing stays at 1, so it stays on.
            tattoo.enabled = amount > 0.01f;
            if (!tattoo.enabled) return;
            // The material is made once, on the first visible frame. If the teleport material is
            // not available yet, the method returns and tries again next frame.
            if (tattooMaterial == null)
            {
                var common = ChamberTeleportFx.ParticleMaterial();
                if (common == null) return;
                tattooMaterial = new Material(common) { mainTexture = null };
                tattooMaterial.SetTexture("_EmissionMap", null);
                tattoo.sharedMaterial = tattooMaterial;
                tattoo.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The colour goes from dark brown to gold as linking rises, with alpha at 0.85 ×
            // amount. Emission is zero outside the link window.
            var glow = Color.Lerp(new Color(0.1f, 0.06f, 0.035f), Gold, linking);
            tattooMaterial.color = new Color(glow.r, glow.g, glow.b, amount * 0.85f);
            tattooMaterial.SetColor("_EmissionColor", Gold * (1.2f * linking));
        }

        // The rifle into the tattoo: its glow lines flare, then the whole rifle is
        // cut away by the dissolve materials, while particles stream from along the
        // barrel onto the head.
        void UpdateRifleToTattoo(float t, float scale)
        {
            if (rifle == null || rifle.Length == 0 || rifleGrip == null) return;
            // The original materials are captured once, before any swap. They are put back on
            // every frame where swap is null.
            if (rifleMaterials == null)
            {
                rifleMaterials = new Material[rifle.Length][];
                for (int i = 0; i < rifle.Length; i++) rifleMaterials[i] = rifle[i] != null ? rifle[i].sharedMaterials : null;
            }
            bool onGlow = t >= GunGlowStart && t < GunDissolveStart;
            // The dissolve materials are built lazily. If they can't be built, vanishing stays
            // false and the rifle keeps its own materials until LateUpdate hides it at 5.35.
            bool vanishing = t >= GunDissolveStart && t < GunDissolveEnd && GunDissolveMaterials();
            for (int i = 0; i < rifle.Length; i++)
            {
                var renderer = rifle[i];
                if (renderer == null || rifleMaterials[i] == null) continue;
                bool isGlow = renderer.name.StartsWith("ChamberTourDeForceGlow", StringComparison.Ordinal);
                // While vanishing, every renderer gets a dissolve material, with the glow variant
                // on glow-line renderers. During the glow only glow-line renderers get the hot
                // copy. Otherwise swap is null and the originals return.
                var swap = vanishing ? (isGlow ? gunDissolveGlow : gunDissolve)
                    : onGlow && isGlow && RifleGlowHot(rifleMaterials[i]) ? rifleGlowHot : null;
                var wanted = rifleMaterials[i];
                if (swap != null)
                {
                    // Every material slot gets the same swapped material.
                    wanted = new Material[rifleMaterials[i].Length];
                    for (int j = 0; j < wanted.Length; j++) wanted[j] = swap;
                }
                // Only the first slot is compared, so the array is reassigned only when the look
                // actually changes and not on every frame.
                if (renderer.sharedMaterial != wanted[0]) renderer.sharedMaterials = wanted;
            }
            if (onGlow && rifleGlowHot != null)
            {
                // Over the 0.512 s glow, surge peaks at 1 two-thirds of the way through and ends
                // at about 0.71. The emission multiplier therefore rises from 1 to 40 and ends
                // near 28.6.
                float surge = Mathf.Sin(Mathf.Clamp01((t - GunGlowStart) / (GunDissolveStart - GunGlowStart)) * Mathf.PI * 0.75f);
                rifleGlowHot.SetColor("_EmissionColor", new Color(1f, 0.7f, 0.25f) * Mathf.Lerp(1f, 40f, surge));
            }
            if (vanishing)
            {
                // The cutoff runs from 0.001 to 0.999. For example, t = 5.15 is halfway and gives
                // about 0.5.
                float progress = 0.001f + 0.998f * Mathf.Clamp01((t - GunDissolveStart) / (GunDissolveEnd - GunDissolveStart));
                gunDissolve.SetFloat("_Cutoff", progress);
                gunDissolveGlow.SetFloat("_Cutoff", progress);
            }
            // particles rise from along the barrel and are pulled onto the head
            if (t >= EnergyStart && t < EnergyEnd && head != null && muzzle != null && EnergySystem(scale))
            {
                // A frame emits one particle with chance deltaTime × 30, which averages 30 per
                // second. Below 30 fps every frame emits one, so the rate is capped by the frame
                // rate.
                int amount = UnityEngine.Random.value < Time.deltaTime * 30f ? 1 : 0;
                var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
                for (int i = 0; i < amount; i++)
                {
                    // Each particle starts at a random point on the segment from the grip to the
                    // muzzle, jittered within 3 cm × scale.
                    emit.position = Vector3.Lerp(rifleGrip.position, muzzle.position, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * 0.03f * scale;
                    energy.Emit(emit, 1);
                }
            }
            // Steering continues while any particle lives, even after EnergyEnd has passed.
            if (energy != null && head != null && energy.particleCount > 0)
            {
                // The buffer grows to maxParticles, so GetParticles can return every live
                // particle.
                if (energyParticles == null || energyParticles.Length < energy.main.maxParticles) energyParticles = new ParticleSystem.Particle[energy.main.maxParticles];
                int live = energy.GetParticles(energyParticles);
                var headPosition = head.position;
                for (int i = 0; i < live; i++)
                {
                    var toTarget = headPosition - energyParticles[i].position;
                    // This is the fraction of the particle's life already used, from 0 to 1.
                    float alreadyTravelled = 1f - energyParticles[i].remainingLifetime / energyParticles[i].startLifetime;
                    // A particle within 5 cm × scale of the head is ended rather than steered.
                    if (toTarget.magnitude < 0.05f * scale) { energyParticles[i].remainingLifetime = 0f; continue; }
                    // Velocity is the gap to the head times a rate that grows from 1.5 to 9 per
                    // second with age. For example, 0.3 m away at half life gives 0.3 × 5.25 ≈ 1.6
                    // m/s.
                    energyParticles[i].velocity = toTarget * Mathf.Lerp(1.5f, 9f, alreadyTravelled);
                }
                energy.SetParticles(energyParticles, live);
            }
        }

        // the shared material of a named child in one of the bundled Vfx prefabs
        static Material VfxMaterial(string system, string child)
        {
            // Prefabs are keyed with a "Vfx_" prefix. A missing prefab, child or renderer gives
            // null.
            if (!ChamberContentProvider.Vfx.TryGetValue("Vfx_" + system, out GameObject prefab) || prefab == null) return null;
            var transform = prefab.transform.Find(child);
            var renderer = transform != null ? transform.GetComponent<Renderer>() : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }

        // A copy of the rifle's glow-line material with its emission keyword switched on.
        bool RifleGlowHot(Material[] lines)
        {
            // The hot copy is made once from the first glow renderer's first material. It is then
            // shared by every glow-line renderer.
            if (rifleGlowHot != null) return true;
            if (lines == null || lines.Length == 0 || lines[0] == null) return false;
            rifleGlowHot = new Material(lines[0]) { name = "ChamberTourDeForceGlowHot" };
            rifleGlowHot.EnableKeyword("_EMISSION");
            return true;
        }

        // Two dissolve materials built on the XWeapon despawn's line material and
        // its noise: one carrying the rifle's own texture, one for its glow lines.
        bool GunDissolveMaterials()
        {
            // Once built, later calls return true at once.
            if (gunDissolve != null) return true;
            var masked = VfxMaterial("Deadeye_XWeapon_DeSpawn1", "DrawIn_Lines_Glow");
            var noiseSource = VfxMaterial("Deadeye_XWeapon_DeSpawn1", "WIP_UpTall");
            var noise = noiseSource != null ? noiseSource.GetTexture("_Alpha1Tex") : null;

            // Make copies the masked line material, sets its emissive texture and colour, uses the
            // noise as an alpha mask tiled 3×3, and adds an edge colour. Cutoff is left for
            // UpdateRifleToTattoo to drive.
            Material Make(string name, Texture emissive, Color colour, float intensity)
            {
                var material = new Material(masked) { name = name };
                material.SetTexture("_EmissiveTex", emissive != null ? emissive : Texture2D.whiteTexture);
                material.SetVector("_EmissiveUV", new Vector4(1f, 1f, 0f, 0f));
                material.SetVector("_EmissiveAnim", Vector4.zero);
                material.SetVector("_EmissivePow", new Vector4(1f, 1f, 0f, 0f));
                material.SetColor("_EmissiveColor", colour);
                material.SetFloat("_Intensity", intensity);
                material.SetTexture("_AlphaTex", noise);
                material.SetVector("_AlphaUV", new Vector4(3f, 3f, 0f, 0f));
                material.SetVector("_AlphaAnim", Vector4.zero);
                material.SetVector("_AlphaPow", new Vector4(1f, 1f, 0f, 1f));
                foreach (string unused in new[] { "_Alpha1Pow", "_Alpha2Pow", "_DistortPow" })
                    material.SetVector(unused, new Vector4(1f, 0f, 0f, 0f));
                material.SetVector("_Dyn", Vector4.zero);
                material.SetColor("_EdgeColor", new Color(6f, 2.6f, 0.6f, 1f));
                material.SetFloat("_EdgeWidth", 0.12f);
                return material;
            }

            // The rifle's texture is taken from the first non-glow renderer that has a first
            // material.
            Texture baseColour = null;
            for (int i = 0; i < rifle.Length && baseColour == null; i++)
                if (rifle[i] != null && !rifle[i].name.StartsWith("ChamberTourDeForceGlow", StringComparison.Ordinal)
                    && rifleMaterials[i] != null && rifleMaterials[i].Length > 0 && rifleMaterials[i][0] != null)
                    baseColour = rifleMaterials[i][0].mainTexture;
            // Both source materials are needed. Returning false leaves gunDissolve null, so the
            // next frame tries again.
            if (masked == null || noise == null) return false;
            gunDissolve = Make("ChamberGunDissolve", baseColour, new Color(0.45f, 0.3f, 0.25f, 1f), 1f);
            gunDissolveGlow = Make("ChamberGunDissolveLines", null, new Color(1f, 0.55f, 0.15f, 1f), 6f);
            return true;
        }

        // The particle system for the stream onto the tattoo: stretched particles in
        // the burn-in's glow material, tinted gold, emitted by hand.
        bool EnergySystem(float scale)
        {
            // The system is built once, as a child of the root. It simulates in world space, so
            // particles aren't dragged along as the rig moves.
            if (energy != null) return true;
            var common = VfxMaterial("Deadeye_HeadTattoo_BurnIn", "Glow");
            if (common == null) return false;
            var carrier = new GameObject("ChamberRifleToTattoo");
            carrier.transform.SetParent(transform, false);
            energy = carrier.AddComponent<ParticleSystem>();
            // It is stopped and cleared before being set up. Emission and shape are off, so only
            // the Emit calls in UpdateRifleToTattoo create particles. Start speed is 0 because the
            // steering sets the velocity.
            energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = energy.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 0.6f;
            main.startSpeed = 0f;
            // The start size is fixed at the scale in force when the system is built.
            main.startSize = 0.012f * scale;
            main.maxParticles = 400;
            var emission = energy.emission;
            emission.enabled = false;
            var shape = energy.shape;
            shape.enabled = false;
            var overLifetime = energy.sizeOverLifetime;
            overLifetime.enabled = true;
            // Particles shrink linearly to 30% of their size over their life.
            overLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var material = new Material(common) { name = "ChamberRifleToTattoo" };
            material.SetFloat("_SrcBlend", 5f);
            material.SetFloat("_DstBlend", 1f);
            material.SetColor("_EmissiveColor", new Color(1f, 0.7f, 0.25f, 1f));
            material.SetFloat("_Intensity", 4f);
            var renderer = carrier.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            // Stretched rendering draws each particle along its velocity, so faster steering near
            // the end of life gives longer streaks.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.08f;
            renderer.lengthScale = 1f;
            energy.Play();
            return true;
        }

        // A world point in the root's resting frame: local to the parent, less the
        // resting position, with the resting rotation taken out.
        Vector3 BasePoint(Vector3 world)
        {
            // With no parent, the point is treated as already in the parent's space.
            var lobby = transform.parent;
            var worldToLobby = lobby != null ? lobby.worldToLocalMatrix : Matrix4x4.identity;
            // For example, with identity base rotation, basePosition (0, 0, 1) and an identity
            // parent, the world point (0, 0, 1.5) maps to (0, 0, 0.5).
            return Quaternion.Inverse(baseRotation) * (worldToLobby.MultiplyPoint3x4(world) - basePosition);
        }

        // Vfx rotations are given as pitch, yaw, roll in degrees; the rotation is
        // built from the forward and up vectors they yield.
        static Quaternion StdRotation(Vector3 pyr)
        {
            // Pitch and yaw set forward, and roll only turns up about it. For example, (90, 0, 0)
            // gives forward (0, 1, 0) and up (0, 0, -1).
            float pr = pyr.x * Mathf.Deg2Rad, yr = pyr.y * Mathf.Deg2Rad, rr = pyr.z * Mathf.Deg2Rad;
            float sp = Mathf.Sin(pr), cp = Mathf.Cos(pr), sy = Mathf.Sin(yr), cy = Mathf.Cos(yr), sr = Mathf.Sin(rr), cr = Mathf.Cos(rr);
            var forward = new Vector3(cp * sy, sp, cp * cy);
            var up = new Vector3(cy * sr - cr * sp * sy, cr * cp, -(cr * sp * cy + sr * sy));
            return Quaternion.LookRotation(forward, up);
        }

        // The barrel line as the rifle's own orientation yields it (the grip mesh's
        // longest axis is the barrel on this model).
        Vector3 Barrel()
        {
            var mesh = rifleGrip != null ? rifleGrip.GetComponent<MeshFilter>() : null;
            // Without a grip mesh, the line from the grip to the muzzle is used. If that isn't
            // available either, the root's forward is used.
            if (mesh == null || mesh.sharedMesh == null) return muzzle != null && rifleGrip != null ? (muzzle.position - rifleGrip.position).normalized : transform.forward;
            var bounds = mesh.sharedMesh.bounds;
            int along = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0
                : bounds.size.y >= bounds.size.z ? 1 : 2;
            var axis = Vector3.zero;
            // The sign follows the side of the origin on which the bounds centre lies, the same
            // rule FireBeam uses for the barrel end.
            axis[along] = bounds.center[along] >= 0f ? 1f : -1f;
            return rifleGrip.TransformDirection(axis).normalized;
        }

        // Rolls the whole rifle about its barrel so the grip mesh's middle-sized
        // axis points as near straight up as the barrel allows.
        Vector3 sightsLocal;
        /// <summary>
        /// sightsLocal is computed once. A zero vector means it hasn't been computed yet.
        /// </summary>
        const float SightsSign = 1f;
        void KeepSightsUp()
        {
            if (rifleGrip == null || rifleGrip.parent == null) return;
            var mesh = rifleGrip.GetComponent<MeshFilter>();
            if (mesh == null || mesh.sharedMesh == null) return;
            if (sightsLocal == Vector3.zero)
            {
                int[] order = { 0, 1, 2 };
                // The axes are sorted by bounds size, so order[1] is the middle-sized one.
                Array.Sort(order, delegate (int a, int b) { return mesh.sharedMesh.bounds.size[a].CompareTo(mesh.sharedMesh.bounds.size[b]); });
                sightsLocal = Vector3.zero;
                sightsLocal[order[1]] = SightsSign;
            }
            var barrel = Barrel();
            var sights = Vector3.ProjectOnPlane(rifleGrip.TransformDirection(sightsLocal), barrel);
            var up = Vector3.ProjectOnPlane(Vector3.up, barrel);
            // Nothing is done when the sights line up with the barrel or the barrel is nearly
            // vertical, because the roll would be undefined.
            if (sights.sqrMagnitude < 1e-6f || up.sqrMagnitude < 1e-4f) return;
            // The roll is applied to the grip's parent about the grip's position, so the grip
            // stays put and the gun turns around it.
            var fix = Quaternion.AngleAxis(Vector3.SignedAngle(sights, up, barrel), barrel);
            var parent = rifleGrip.parent;
            var pivot = rifleGrip.position;
            parent.SetPositionAndRotation(pivot + fix * (parent.position - pivot), fix * parent.rotation);
        }

        // Turns the whole gun about its grip so the barrel points toward the left
        // hand, by the given weight, but only while that hand is within reach and
        // ahead of the grip.
        void RestOnLeftHand(float scale, float weight)
        {
            if (weight <= 0f || rifleGrip == null || rifleGrip.parent == null || muzzle == null || lHand == null) return;
            var gun = rifleGrip.parent;
            var pivot = rifleGrip.position;
            var barrelDir = Barrel();
            var offer = lHand.position - pivot;
            float reach = offer.magnitude;
            // The hand must be between 0.12 and 0.8 × scale from the grip, and no more than 60°
            // off the barrel, since the dot product must be at least 0.5.
            if (reach < 0.12f * scale || reach > 0.8f * scale || Vector3.Dot(offer / reach, barrelDir) < 0.5f) return;
            // The turn is applied partly, by weight. At weight 0.5 the barrel turns halfway toward
            // the hand.
            var fix = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(barrelDir, offer / reach), weight);
            gun.SetPositionAndRotation(pivot + fix * (gun.position - pivot), fix * gun.rotation);
        }

        void AimRifleFrame()
        {
            if (rifleFrame == null || muzzle == null || rifleGrip == null) return;
            var barrelDir = Barrel();
            // The scope's offset from the grip, with the barrel part removed, is used as up. World
            // up is used when there is no scope.
            var sightsDir = scope != null ? Vector3.ProjectOnPlane(scope.position - rifleGrip.position, barrelDir) : Vector3.up;
            // looking down the barrel with the scope side as up
            if (barrelDir.sqrMagnitude > 1e-6f && sightsDir.sqrMagnitude > 1e-8f) rifleFrame.rotation = Quaternion.LookRotation(barrelDir, sightsDir.normalized);
        }

        // Spawns one of the bundled Vfx prefabs on a frame, at the given point (or the
        // frame's), offset in the bundle's centimetres, turned by its rotation and
        // scaled to the model.
        GameObject Spawn(string system, Transform frame, Transform at, Vector3 offsetCm, Vector3 rotation, float scale, bool detach = false)
        {
            // It warns and returns null. The effect adjusters it feeds all accept a null.
            if (frame == null || !ChamberContentProvider.Vfx.TryGetValue("Vfx_" + system, out GameObject prefab) || prefab == null)
            {
                ChamberModelProbe.Log?.LogWarning($"[Chamber] lobby effect {system}: {(frame == null ? "no attach frame" : "no prefab in the bundle")}");
                return null;
            }
            // scaleFactor is the root's world scale in VfxUnit steps, about 1 at the default size.
            float scaleFactor = transform.lossyScale.y / VfxUnit;
            // the bundle's axes reordered to Unity's
            var worldOffset = new Vector3(offsetCm.y, offsetCm.z, offsetCm.x) * VfxUnit * scaleFactor;

            var instance = Instantiate(prefab, frame);
            // The effect is placed at the at transform when given, else at the frame. It is
            // rotated in the frame's space.
            instance.transform.SetPositionAndRotation((at != null ? at.position : frame.position) + frame.rotation * worldOffset, frame.rotation * StdRotation(rotation));
            float frameScale = Mathf.Max(frame.lossyScale.x, 1e-6f);
            // Dividing by the frame's world x-scale makes the world size scale × scaleFactor,
            // whatever the frame's own scale.
            instance.transform.localScale = Vector3.one * (scale * scaleFactor / frameScale);
            // Detaching keeps the world pose, because worldPositionStays is true.
            if (detach) instance.transform.SetParent(null, true);

            // destroyed once the longest of its particle systems has run, at most 15 s
            float life = 0f;
            foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // For example, a 0.2 s delay, a 1 s duration and a 0.8 s lifetime give 2 s, so the
                // instance is destroyed after 2.5 s.
                life = Mathf.Max(life, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
            }
            Destroy(instance, Mathf.Min(life + 0.5f, 15f));
            return instance;
        }

        // A frame at the lower end of the card's long axis, facing the model's level
        // forward with world up.
        Transform cardUpFrame;
        Transform CardUpFrame()
        {
            // The frame is created on the first call, as a child of the root.
            if (cardUpFrame == null)
            {
                cardUpFrame = new GameObject("VfxFrameCardUp").transform;
                cardUpFrame.SetParent(transform, false);
            }
            var mesh = trademarkCard != null ? trademarkCard.GetComponentInChildren<MeshFilter>(true) : null;
            // The card's mesh transform is preferred, then cardFrame, then the root.
            var board = mesh != null ? mesh.transform : cardFrame;
            Vector3 axis = Vector3.up, centre = board != null ? board.position : transform.position;
            if (mesh != null && mesh.sharedMesh != null)
            {
                var bounds = mesh.sharedMesh.bounds;
                var size = bounds.size;
                var along = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
                axis = board.TransformDirection(along).normalized;
                // The long axis is flipped to point upward, and the centre is moved half the
                // card's world length down it, which gives the lower end.
                if (Vector3.Dot(axis, Vector3.up) < 0f) axis = -axis;
                centre = board.TransformPoint(bounds.center) - axis * (0.5f * board.TransformVector(Vector3.Scale(along, size)).magnitude);
            }
            // It faces the root's forward flattened onto the ground, with world up.
            cardUpFrame.SetPositionAndRotation(centre, Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up), Vector3.up));
            return cardUpFrame;
        }

        Transform shoulderFrame;
        Transform ShoulderFrame()
        {
            if (shoulderFrame == null)
            {
                shoulderFrame = new GameObject("VfxFrameShoulder").transform;
                shoulderFrame.SetParent(transform, false);
            }
            // at the right hand (or the grip), raised most of the way to the head,
            // facing the model's right
            Vector3 shoulders = rHand != null ? rHand.position : (rifleGrip != null ? rifleGrip.position : transform.position);
            // The frame is raised 60% of the way from the hand's height to the head's.
            if (head != null) shoulders.y = Mathf.Lerp(shoulders.y, head.position.y, 0.6f);
            shoulderFrame.SetPositionAndRotation(shoulders, Quaternion.LookRotation(transform.right, transform.up));
            return shoulderFrame;
        }

        // The card effect with its WIP_UpwardBurst systems switched off, plus two
        // hidden quads in a gold copy of the burn-in's Topo material for the rings
        // that sweep up the card.
        Transform ringA, ringB;
        const float RingStart = 7.85f, RingRise = 0.35f;
        void SolidRings(GameObject tp)
        {
            // The disabled systems are children of this instance only, so the prefab itself is
            // unchanged.
            if (tp == null) return;
            foreach (var system in tp.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (system.name.StartsWith("WIP_UpwardBurst", StringComparison.Ordinal))
                    system.gameObject.SetActive(false);
            // Each call makes a new ring material. Without the Topo source, no rings are made and
            // UpdateRingSweeps does nothing.
            var source = VfxMaterial("Deadeye_HeadTattoo_BurnIn", "Topo");
            if (source == null) return;
            var ringMaterial = new Material(source) { name = "ChamberCardRing" };
            ringMaterial.SetFloat("_SrcBlend", 5f);
            ringMaterial.SetFloat("_DstBlend", 1f);
            ringMaterial.SetColor("_EmissiveColor", new Color(1f, 0.72f, 0.2f, 1f));
            ringMaterial.SetFloat("_Intensity", 5f);
            ringMaterial.SetVector("_AlphaPow", new Vector4(3f, 1.5f, 0f, 1f));
            Transform Ring(string name)
            {
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = name;
                // The quad's collider is removed, so the rings can't be hit, including by the
                // lobby shot's raycast.
                Destroy(quad.GetComponent<Collider>());
                quad.GetComponent<Renderer>().sharedMaterial = ringMaterial;
                quad.transform.SetParent(transform, false);
                quad.SetActive(false);
                return quad.transform;
            }
            // A restarted montage builds them again, so the last run's rings and material go first.
            if (ringA != null) { Destroy(ringA.GetComponent<Renderer>().sharedMaterial); Destroy(ringA.gameObject); Destroy(ringB.gameObject); }
            ringA = Ring("ChamberCardRingA");
            ringB = Ring("ChamberCardRingB");
        }

        void UpdateRingSweeps(float t)
        {
            if (ringA == null || cardUpFrame == null) return;
            // The second ring follows 0.12 s behind the first.
            const float delay = 0.12f;
            // the card's own extent in world units
            var mesh = trademarkCard != null ? trademarkCard.GetComponentInChildren<MeshFilter>(true) : null;
            // These default extents are used when the card has no mesh.
            float along = 0.09f, across = 0.06f;
            if (mesh != null && mesh.sharedMesh != null)
            {
                var world = Vector3.Scale(mesh.sharedMesh.bounds.size, mesh.transform.lossyScale);
                var extents = new[] { world.x, world.y, world.z };
                Array.Sort(extents);
                along = extents[2];
                across = extents[1];
            }
            for (int i = 0; i < 2; i++)
            {
                var ring = i == 0 ? ringA : ringB;
                // For example, at t = 8.0 ring A is at 0.43 and ring B at (8.0 - 7.97) / 0.35 ≈
                // 0.09. Each ring is shown only while its value is between 0 and 1.
                float local = (t - RingStart - i * delay) / RingRise;
                bool active = local >= 0f && local < 1f;
                if (ring.gameObject.activeSelf != active) ring.gameObject.SetActive(active);
                if (!active) continue;
                var normal = cardUpFrame.up;
                // Each ring rises from 5% to 105% of the card's length above its lower end.
                ring.position = cardUpFrame.position + normal * (along * Mathf.Lerp(0.05f, 1.05f, local));
                var camera = Camera.main != null ? (Camera.main.transform.position - ring.position).normalized : -transform.forward;
                ring.rotation = Quaternion.LookRotation(Vector3.Lerp(normal, camera, RingRise).normalized, Vector3.ProjectOnPlane(camera, normal));
                float size = across * 3f * Mathf.Lerp(1f, 1.25f, local);
                // The ring grows from 3 to 3.75 times the card's width. It is divided by the
                // root's scale because the ring is parented to the root.
                ring.localScale = new Vector3(size, size, 1f) / Mathf.Max(transform.lossyScale.x, 1e-6f);
            }
        }

        // The burn-in without its soft-circle systems.
        static void NoBalls(GameObject burnIn)
        {
            if (burnIn == null) return;
            foreach (var system in burnIn.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var material = system.sharedMaterial;
                // Systems whose material has _SoftCircle above 0.5 are switched off.
                if (material != null && material.HasProperty("_SoftCircle") && material.GetFloat("_SoftCircle") > 0.5f)
                {
                    system.gameObject.SetActive(false);
                    continue;
                }
                // the lines' ramp with its mid and core colours swapped
                if (material != null && material.HasProperty("_RampMid") && material.GetColor("_RampMid").b > 0.9f && material.GetColor("_RampCore").r > 1f)
                {
                    // Renderer.material gives this renderer its own instance, so swapping the ramp
                    // colours leaves the prefab's shared material untouched.
                    var copy = system.material;
                    var mid = copy.GetColor("_RampMid");
                    copy.SetColor("_RampMid", copy.GetColor("_RampCore"));
                    copy.SetColor("_RampCore", mid);
                }
            }
        }

        // The despawn effect without its WIP_UpTall streaks, at half size.
        static void ThinStreaks(GameObject despawn)
        {
            // Find looks only at direct children, so the streaks must sit directly under the
            // effect's root.
            var up = despawn != null ? despawn.transform.Find("WIP_UpTall") : null;
            if (up != null) up.gameObject.SetActive(false);
            // Halving comes after Spawn has set the scale and detached the effect, so it halves
            // the effect's world size.
            if (despawn != null) despawn.transform.localScale *= 0.5f;
        }
    }
}
