/*
 * Runs one activation of the anchor skill as an entity state whose length depends on the outcome:
 * a short default, the card-throw time for placing, a lockout after teleporting, or an open-ended
 * hold for recalling. Only the authority decides. It asks the kit's logic what a press does,
 * applies the outcome, and syncs a flag so other clients replay the card throw. A placed anchor is
 * reserved at once but dropped into the world only after a short delay, in FixedUpdate or on exit.
 * _duration is compared with fixedAge, so branches that start partway through the state shift it
 * by the current age.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace ChamberMod.Skills.States {
    /// Rendezvous Kit. Without an anchor, a press places one at the aimed
    /// ground (within 61.2 m) after the card throw, else refunds. With an
    /// anchor, holding for 0.4 s and then 1.1 s more recalls it and resets
    /// the slot; releasing earlier acts as a press, which teleports to the
    /// anchor and locks the body for 1.2 s, or refunds.
    public class RendezvousKitState : BaseSkillState {
        /// <summary>
        /// End time of the state in fixedAge seconds. It is MaxValue while holding.
        /// </summary>
        private float _duration;
        private bool _lock;
        private bool _holding;
        /// <summary>
        /// Aimed anchor spot waiting to be dropped at _anchorTime. It is null once dropped, or when
        /// no anchor was placed.
        /// </summary>
        private Vector3? _anchorAt;
        private float _anchorTime;
        /// <summary>
        /// Serialized so that non-authority clients also play the card throw.
        /// </summary>
        private bool _throwCard;

        public override void OnEnter() {
            base.OnEnter();
            _duration = 0.1f;
            if (!isAuthority) {
                if (_throwCard) PlayCardThrow();
                return;
            }
            if (!characterBody) return;
            // The kit component is created on first use.
            var kit = GetComponent<ChamberRendezvousKit>()
                      ?? gameObject.AddComponent<ChamberRendezvousKit>();
            if (kit.Logic.HasAnchor && !kit.Logic.Locked) {
                // Hold to recall; the release is handled in FixedUpdate.
                _holding = true;
                // MaxValue keeps FixedUpdate from ending the state until the hold resolves.
                _duration = float.MaxValue;
            } else Press(kit);
        }

        private void Press(ChamberRendezvousKit kit) {
            Vector3 origin = characterBody.footPosition;
            Vector3 aimed = origin;
            // Short-circuit: AimedFloor runs only when there is neither an anchor nor a lock.
            // Otherwise aimed stays at the feet.
            bool aimedOk = kit.Logic.HasAnchor || kit.Logic.Locked || AimedFloor(out aimed);
            if (!aimedOk) {
                // No ground in range: show the too-far hint and refund.
                ChamberHud.TooFar(characterBody, GetAimRay(), ChamberKit.AnchorPlacementRange);
                activatorSkillSlot?.AddOneStock();
                ChamberSkills.Log?.LogInfo("[Chamber skills] Rendezvous: no ground within range, refunded");
                return;
            }
            // Horizontal distance to the anchor, or NaN when there is no anchor, for the logic to
            // judge range.
            float flat = kit.Logic.HasAnchor
                ? ChamberKit.FlatDistance(kit.AnchorPosition.x - origin.x, kit.AnchorPosition.z - origin.z)
                : float.NaN;
            bool grounded = !characterMotor || characterMotor.isGrounded;
            var result = kit.Logic.Press(flat, grounded);
            switch (result) {
                case RendezvousPress.PlaceAnchor: {
                    kit.ReserveAnchor(aimed);
                    _anchorAt = aimed;
                    // The anchor lands 0.435 s into the state, timed to the throw. The reservation
                    // made above holds the spot until then.
                    _anchorTime = fixedAge + 0.4f + 0.035f;
                    // Placing refunds the charge, so in this method only the teleport spends the
                    // slot.
                    activatorSkillSlot?.AddOneStock();
                    _duration = ChamberKit.AnchorPlaceTime;
                    _throwCard = true;
                    PlayCardThrow();
                    ChamberSkills.Log?.LogInfo(
                        $"[Chamber skills] Rendezvous anchor placed at {aimed}, " +
                        $"{ChamberKit.FlatDistance(aimed.x - origin.x, aimed.z - origin.z):0.0} m away");
                    break;
                }
                case RendezvousPress.Teleport: {
                    // Teleport to the anchor, spend the slot and lock the body.
                    float footDrop = characterBody.corePosition.y - origin.y;
                    Vector3 from = characterBody.corePosition;
                    TeleportHelper.TeleportBody(characterBody, kit.AnchorPosition, false);
                    kit.Clear(true);
                    if (activatorSkillSlot) {
                        // Zero stock with a reset stopwatch starts a full recharge from now.
                        activatorSkillSlot.stock = 0;
                        activatorSkillSlot.rechargeStopwatch = 0f;
                    }
                    ChamberKitEvents.RaiseTeleported(characterBody, from, kit.AnchorPosition + Vector3.up * footDrop);
                    _duration = ChamberKit.TeleportLockout;
                    // Freezes movement in FixedUpdate and raises the interrupt priority to Death
                    // for the lockout.
                    _lock = true;
                    Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
                    ChamberSkills.Log?.LogInfo(
                        $"[Chamber skills] Rendezvous teleport {flat:0.0} m, lockout {_duration:0.0} s");
                    break;
                }
                default: {
                    // Any other outcome refunds the charge. Only out-of-range adds an audio cue.
                    activatorSkillSlot?.AddOneStock();
                    if (result == RendezvousPress.OutOfRange)
                        ChamberAudio.PlayAtBody("cannot_use_teleport", characterBody);
                    ChamberSkills.Log?.LogInfo($"[Chamber skills] Rendezvous: {result}");
                    break;
                }
            }
        }

        private void PlayCardThrow() {
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            ChamberAnim.PlayCardThenThrow(
                GetModelAnimator(), "AnchorCard", "AnchorCard.playbackRate", 1f, "PlaceAnchor.playbackRate", "PlaceE", ChamberKit.CardDrawTime, ChamberKit.CardThrowTime);
        }

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            writer.Write(_throwCard);
        }

        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            _throwCard = reader.ReadBoolean();
        }

        private bool AimedFloor(out Vector3 floor) {
            floor = default;
            var aim = GetAimRay();
            float range = ChamberKit.AnchorPlacementRange;
            // A world hit is backed 0.1 m off the surface along its normal. With no hit, the test
            // point is at full range, possibly in the air.
            Vector3 look = Physics.Raycast(aim, out var wall, range, LayerIndex.world.mask)
                ? wall.point + wall.normal * 0.1f : aim.GetPoint(range);
            // The floor must lie within 5.5 m below that point, because the ray starts 0.5 m above
            // it and runs 6 m.
            if (!Physics.Raycast(look + Vector3.up * 0.5f, Vector3.down, out var floorHit, 6f, LayerIndex.world.mask))
                return false;
            floor = floorHit.point;
            Vector3 origin = characterBody.footPosition;
            // Only the horizontal distance counts, so height differences do not push a floor out
            // of range.
            return ChamberKit.FlatDistance(floor.x - origin.x, floor.z - origin.z) <= range;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (_lock && characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && _holding) {
                // −1 hides the bar for the first 0.4 s. After that the bar fills over 1.1 s; for
                // example, it reads 0.5 at fixedAge 0.95.
                ChamberHud.RecallProgress = fixedAge >= 0.4f
                    ? Mathf.Clamp01((fixedAge - 0.4f) / 1.1f)
                    : -1f;
                var kit = GetComponent<ChamberRendezvousKit>();
                // If the anchor vanished during the hold, the state ends at the check below.
                if (!kit || !kit.Logic.HasAnchor) { _holding = false; _duration = 0f; }
                else if (fixedAge >= ChamberKit.RecallHoldTime) {
                    _holding = false;
                    kit.ClearWithoutTeleport();
                    activatorSkillSlot?.Reset();
                    ChamberAudio.PlayAtBody("anchor_place", characterBody);
                    ChamberAnim.TryPlay(GetModelAnimator(), "RecallAnchor",
                        "RecallAnchor.playbackRate", ChamberKit.RecallAnimTime, 0f, 1f);
                    ChamberSkills.Log?.LogInfo("[Chamber skills] Rendezvous anchor recalled");
                    // Ends 0.1 s from now, after the recall has been applied.
                    _duration = fixedAge + 0.1f;
                }
                else if (!IsKeyDownAuthority()) {
                    // Released before the recall completed: act as a press.
                    _holding = false;
                    // Cleared before Press so that a branch which sets no duration ends at once.
                    // The addition below turns Press's relative duration into an end time; for
                    // example, a teleport at 0.3 s ends at 0.3 + TeleportLockout.
                    _duration = 0f;
                    Press(kit);
                    _duration += fixedAge;
                }
            }
            if (isAuthority && !_holding) ChamberHud.RecallProgress = -1f;
            // Drops the pending anchor once its time comes. OnExit does the same if the state ends
            // first.
            if (isAuthority && _anchorAt.HasValue && fixedAge >= _anchorTime) DropAnchor();
            if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            if (isAuthority) ChamberHud.RecallProgress = -1f;
            if (isAuthority && _anchorAt.HasValue) DropAnchor();
            base.OnExit();
        }

        private void DropAnchor() {
            var at = _anchorAt.Value;
            // Cleared before placing so the anchor is dropped only once.
            _anchorAt = null;
            var kit = GetComponent<ChamberRendezvousKit>();
            // Skipped if the reserved anchor was cleared in the meantime.
            if (kit && kit.Logic.HasAnchor) { kit.PlaceAnchor(at); kit.ReportPlaced(at); }
        }

        public override InterruptPriority GetMinimumInterruptPriority() {
            // During the lockout, only death can interrupt the state.
            return _lock ? InterruptPriority.Death : InterruptPriority.PrioritySkill;
        }
    }
}
