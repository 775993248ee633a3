// Stand-in for the game's skills (RoR2, RoR2.Skills): GenericSkill slots with stock and recharge, SkillLocator, SkillDef, SkillFamily.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Replacement,
            Contextual
        }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        [SerializeField]
        private SkillFamily _skillFamily;
        public int stock;
        public float rechargeStopwatch;
        public int bonusStockFromBody;
        public float flatCooldownReduction;
        public float cooldownScale = 1f;
        private List<SkillOverride> overrides;
        private SkillDef assignedDef;

        public SkillFamily skillFamily => _skillFamily;
        /// <summary>
        /// Always uses the family's first variant. The game's GenericSkill takes its base skill
        /// from the variant chosen in the player's loadout.
        /// </summary>
        public SkillDef baseSkill => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Sprite icon => skillDef ? skillDef.icon : null;

        public SkillDef skillDef
        {
            get
            {
                if (overrides != null && overrides.Count > 0)
                {
                    SkillOverride best = overrides[0];
                    foreach (SkillOverride o in overrides)
                        if (o.priority >= best.priority) best = o;
                    return best.skillDef;
                }
                return baseSkill;
            }
        }

        public int maxStock => skillDef ? Mathf.Max(0, skillDef.baseMaxStock + bonusStockFromBody) : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        public EntityStateMachine stateMachine
        {
            get
            {
                SkillDef def = skillDef;
                return def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            }
        }

        private void Awake()
        {
            overrides = new List<SkillOverride>();
            assignedDef = null;
            SyncSkillDef();
        }

        private void FixedUpdate()
        {
            SyncSkillDef();
            RunRecharge(Time.fixedDeltaTime);
        }

        private void SyncSkillDef()
        {
            SkillDef current = skillDef;
            if (current == assignedDef) return;
            assignedDef = current;
            rechargeStopwatch = 0f;
            if (current && current.fullRestockOnAssign) stock = maxStock;
            else stock = Mathf.Min(stock, maxStock);
        }

        private void RunRecharge(float dt)
        {
            if (!skillDef || stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            if (skillDef.beginSkillCooldownOnSkillEnd && stateMachine && !(stateMachine.state is Idle) && !(stateMachine.state is GenericCharacterMain)) return;
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + Mathf.Max(1, skillDef.rechargeStock));
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides == null || !skillDef) return;
            foreach (SkillOverride o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            SyncSkillDef();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides == null) return;
            int index = overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (index < 0) return;
            overrides.RemoveAt(index);
            SyncSkillDef();
        }

        public bool CanExecute()
        {
            SyncSkillDef();
            return skillDef && skillDef.CanExecute(this);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void AddOneStock()
        {
            stock++;
            if (skillDef && skillDef.dontAllowPastMaxStocks) stock = Mathf.Min(stock, maxStock);
        }

        public void Reset()
        {
            stock = maxStock;
            rechargeStopwatch = 0f;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }

    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool fullRestockOnAssign = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool resetCooldownTimerOnUse;
        public bool dontAllowPastMaxStocks;

        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return skillSlot && skillSlot.stock >= requiredStock;
        }

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || !IsReady(skillSlot)) return false;
            EntityStateMachine machine = skillSlot.stateMachine;
            return machine && machine.enabled && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            if (machine) machine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            CharacterBody body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            // Sets the aim timer directly. At this point the game's SkillDef hands the slot to
            // CharacterBody.OnSkillActivated instead.
            if (body && isCombatSkill) body.SetAimTimer(2f);
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();

        /// <summary>
        /// Always uses variant 0. The game's SkillFamily picks its default variant through
        /// defaultVariantIndex, which this stub does not have.
        /// </summary>
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;
    }
}
