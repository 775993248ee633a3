// Stand-in for the game's entity states (EntityStates): EntityState, BaseState, BaseSkillState, Idle, GenericCharacterMain, interrupt priorities.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        /// <summary>
        /// The game's enum also has Pain, Stun, Frozen and Vehicle between PrioritySkill and Death,
        /// so Death's numeric value in this stub differs from the game's.
        /// </summary>
        Any,
        Skill,
        PrioritySkill,
        Death
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        /// <summary>
        /// The game keeps the type's name as a string here; Unity does not serialize a System.Type
        /// field, so in this stub the state type is lost whenever an asset or prefab holding it is
        /// serialized.
        /// </summary>
        [SerializeField]
        private Type _stateType;

        public SerializableEntityStateType(Type stateType)
        {
            _stateType = stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? stateType : null;
        }

        public Type stateType => _stateType;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected bool isAuthority
        {
            get
            {
                CharacterBody body = characterBody;
                return body ? body.hasEffectiveAuthority : NetworkServer.active || !NetworkClient.active;
            }
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        protected T GetComponent<T>() where T : Component
        {
            return outer ? outer.GetComponent<T>() : null;
        }

        protected Transform GetModelTransform()
        {
            ModelLocator locator = modelLocator;
            return locator ? locator.modelTransform : null;
        }

        protected Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        protected ChildLocator GetModelChildLocator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        protected Transform FindModelChild(string childName)
        {
            ChildLocator locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
        }

        protected Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            if (bank) return bank.GetAimRay();
            return transform ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            CharacterDirection direction = characterDirection;
            if (direction && aimRay.direction != Vector3.zero)
            {
                direction.moveVector = aimRay.direction;
                if (snap) direction.yaw = Mathf.Atan2(aimRay.direction.x, aimRay.direction.z) * Mathf.Rad2Deg;
            }
            CharacterBody body = characterBody;
            if (body) body.SetAimTimer(duration);
        }

        protected bool RollCrit()
        {
            CharacterBody body = characterBody;
            return body && body.RollCrit();
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        protected bool IsKeyDownAuthority()
        {
            SkillLocator locator = skillLocator;
            InputBankTest bank = inputBank;
            if (!locator || !bank || !activatorSkillSlot) return false;
            switch (locator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
                default: return false;
            }
        }
    }

    public class Idle : EntityState
    {
    }

    // The body's main state: it moves the character and turns held skill buttons into skill activations.
    public class GenericCharacterMain : BaseState
    {
        public override void Update()
        {
            base.Update();
            if (!isAuthority) return;
            InputBankTest bank = inputBank;
            SkillLocator locator = skillLocator;
            CharacterBody body = characterBody;
            if (!bank) return;
            if (body) body.isSprinting = bank.sprint.down && bank.moveVector.sqrMagnitude > 0.01f;
            if (!locator) return;
            PerformInput(locator.primary, bank.skill1);
            PerformInput(locator.secondary, bank.skill2);
            PerformInput(locator.utility, bank.skill3);
            PerformInput(locator.special, bank.skill4);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            if (!isAuthority || !bank) return;
            CharacterMotor motor = characterMotor;
            if (motor) motor.moveDirection = bank.moveVector;
            CharacterDirection direction = characterDirection;
            CharacterBody body = characterBody;
            if (direction) direction.moveVector = body && body.shouldAim ? bank.aimDirection : bank.moveVector;
        }

        private static void PerformInput(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !button.down) return;
            RoR2.Skills.SkillDef def = slot.skillDef;
            if (def && def.mustKeyPress && !button.justPressed) return;
            slot.ExecuteIfReady();
        }
    }
}
