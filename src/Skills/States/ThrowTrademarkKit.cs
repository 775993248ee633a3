using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace ChamberMod.Skills.States {
    public class ThrowTrademarkKit : BaseSkillState {
        private float _duration;
        private float _throwAt;
        private Vector3? _spot;

        public override void OnEnter() {
            base.OnEnter();
            // Attack speed is floored at 0.1 so the timings below stay finite.
            float att = Mathf.Max(0.1f, attackSpeedStat);
            _duration = 0.3f / att;
            if (isAuthority) {
                Ray aim = GetAimRay();
                StartAimMode(aim, 2f, false);
                if (FindSpot(aim, out Vector3 spot)) _spot = spot;
                else {
                    // Nothing in range: refund rather than place in mid-air.
                    activatorSkillSlot?.AddOneStock();
                    ChamberSkills.Log?.LogInfo("[Chamber skills] Trademark: no ground within placement range, refunded");
                }
            }
            // The card animation plays first, then the throw; all timings
            // scale with attack speed.
            if (_spot != null) {
                // Throw at 0.475 s and end at 0.9 s at attack speed 1; both shrink with attack
                // speed.
                _throwAt = 0.47500002f / att;
                _duration = 0.9f / att;
                ChamberAnim.PlayCardThenThrow(GetModelAnimator(), "TrapCard", "TrapCard.playbackRate", ChamberKit.TrapCardEnd, "ThrowTrademark.playbackRate", "Place4", ChamberKit.CardDrawTime / att, ChamberKit.CardThrowTime / att);
            }
        }

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            // The presence flag goes first; an absent spot is still written as zero so the reader
            // always reads the same layout.
            writer.Write(_spot != null);
            writer.Write(_spot ?? Vector3.zero);
        }

        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            bool hasSpot = reader.ReadBoolean();
            Vector3 spot = reader.ReadVector3();
            _spot = hasSpot ? (Vector3?)spot : null;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // PlaceNow clears _spot, so the trap is placed once even though this runs every tick.
            if (_spot != null && fixedAge >= _throwAt) PlaceNow();
            if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            // An interrupted throw still places the trap instead of losing a stock that was
            // already spent.
            if (_spot != null) PlaceNow();
            base.OnExit();
        }

        // Ground along the aim ray (nearest floor up to placement range),
        // shifted onto the floor point with a fresh downward ray so the trap
        // sits on well-defined ground instead of wherever the wall was hit.
        internal static bool FindSpot(Ray aim, out Vector3 spot) {
            spot = default;
            // The crosshair may aim at creatures. Stop only at world
            // geometry, and let the 4 m downward ray find the ground.
            if (Physics.Raycast(aim, out var wall, ChamberKit.TrapPlacementRange, LayerIndex.world.mask)
                && Physics.Raycast(wall.point + wall.normal * 0.1f, Vector3.down, out var floor,
                        4f, LayerIndex.world.mask)) {
                // Lifted 5 cm so the trap does not sit inside the floor.
                spot = floor.point + Vector3.up * 0.05f;
                return true;
            }
            return false;
        }

        private void PlaceNow() {
            var spot = _spot.Value;
            _spot = null;
            // The throw sound plays at placement.
            Util.PlaySound("Play_engi_M2_throw", gameObject);
            // Only the server creates the trap; other peers play just the sound.
            if (NetworkServer.active) ChamberTrap.Place(characterBody, spot);
        }

        public override InterruptPriority GetMinimumInterruptPriority() {
            return InterruptPriority.PrioritySkill;
        }
    }
}
