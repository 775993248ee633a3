/*
 * Handles one press of the rifle skill. On the authority, the kit's logic picks an action from the
 * slot's stock and the kit applies it. The state lasts 0.1 s, or the equip time when equipping.
 * The chosen action is serialized as a byte, so other clients, which skip the logic, play the same
 * animation.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace ChamberMod.Skills.States {
    /// Tour De Force press: the kit logic picks the next action (equip,
    /// scope in, scope out or holster), the kit applies it and the matching
    /// animation plays.
    public class TdfPressR : BaseSkillState {
        private TdfAction _action;
        private float _duration = 0.1f;

        public override void OnEnter() {
            base.OnEnter();
            if (!isAuthority) {
                PlayAnimation();
                return;
            }
            if (!characterBody) return;
            var kit = GetComponent<ChamberTdfKit>()
                      ?? gameObject.AddComponent<ChamberTdfKit>();
            // The slot stock tells the logic how much ammo the slot holds.
            var action = kit.Logic.PressR(activatorSkillSlot ? activatorSkillSlot.stock : 1);
            kit.ApplyAction(action);
            _action = action;
            // Only equipping lengthens the state, to cover the equip animation.
            if (action == TdfAction.Equip) _duration = ChamberKit.TdfEquipTime;
            PlayAnimation();
            ChamberSkills.Log?.LogInfo(
                $"[Chamber skills] Tour De Force: {action}, ammo {kit.Logic.Ammo}, " +
                $"slot stock {(activatorSkillSlot ? activatorSkillSlot.stock : -1)}, " +
                $"cooldown left {(activatorSkillSlot ? activatorSkillSlot.cooldownRemaining : -1f):0.0} s");
        }

        private void PlayAnimation() {
            // Actions without a case here, such as holstering, play no animation.
            switch (_action) {
                case TdfAction.Equip:
                    ChamberAnim.TryPlay(GetModelAnimator(), "EquipRifle", "EquipRifle.playbackRate", ChamberKit.TdfEquipTime, 0f, 1f);
                    break;
                case TdfAction.ScopeOn:
                    ChamberAnim.TryPlay(GetModelAnimator(), "ScopeIn", "ScopeIn.playbackRate", 0.25f, 0f, 1f);
                    break;
                case TdfAction.ScopeOff:
                    ChamberAnim.TryPlay(GetModelAnimator(), "ScopeOut", "ScopeOut.playbackRate", 0.25f, 0f, 1f);
                    break;
            }
        }

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            writer.Write((byte)_action);
        }

        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            // Cast back from the byte written in OnSerialize, so the action values must fit in a
            // byte.
            _action = (TdfAction)reader.ReadByte();
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() {
            // Any skill may cut this state short.
            return InterruptPriority.Any;
        }
    }
}
