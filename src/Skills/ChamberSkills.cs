/*
 * Replaces a body prefab's four skill slots with newly built skill definitions and registers every
 * state, skill def, skill family and buff through R2API's ContentAddition. Install is the entry
 * point. It first checks the prefab: a complete SkillLocator, the reflected private family field,
 * and the "Weapon" and "Body" state machines. Because kit is set to true, it then adds the extra
 * utility state machine, registers states and builds the kit defs through InstallKitSkills.
 * Finally it attaches helper components, starts hooks and UI, and gives each slot a one-variant
 * family. Any exception is caught, logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using ChamberMod.Skills.States;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ChamberMod.Skills
{
    public static class ChamberSkills
    {
        /// <summary>
        /// Resource path that BuildTrademarkProjectile clones; that method is reached only when kit
        /// is false.
        /// </summary>
        public const string EngiMinePath = "Prefabs/Projectiles/EngiMine";

        // Kit-mode utility machine name.
        public const string UtilityMachine = "ChamberUtility";

        /// <summary>
        /// Set only by BuildTrademarkProjectile, and only after R2API accepts the clone; stays null
        /// otherwise.
        /// </summary>
        public static GameObject TrademarkProjectile { get; private set; }

        // Base-mode skill defs (kit mode swaps in different ones).
        public static SkillDef Headhunter { get; private set; }
        /// <summary>
        /// In kit mode these three are set at the end of InstallKitSkills to the same instances
        /// held by ChamberKitSkills, so SetFamily slots the kit defs.
        /// </summary>
        public static SkillDef Trademark { get; private set; }
        public static SkillDef Rendezvous { get; private set; }
        public static SkillDef TourDeForce { get; private set; }

        /// <summary>
        /// TdfShot is the last def InstallKitSkills creates, so this turns true only after every
        /// earlier kit def was built without throwing.
        /// </summary>
        public static bool KitInstalled => ChamberKitSkills.TdfShot != null;

        /// <summary>
        /// Null until Install runs.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Looked up once when the class initializes; null if GenericSkill has no such private
        /// field, which Install checks before SetFamily writes through it.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Replaces the body's four skill families with the Chamber skills.
        /// Any failure leaves stock Commando skills untouched.
        /// </summary>
        public static bool Install(GameObject bodyPrefab, ManualLogSource log)
        {
            // Assigned before the try so the log stays available to the other members even when
            // installation fails.
            Log = log;
            try
            {
                // Unity's bool conversion treats destroyed components as missing, so a stale slot
                // counts as incomplete.
                var locator = bodyPrefab ? bodyPrefab.GetComponent<SkillLocator>() : null;
                if (!locator || !locator.primary || !locator.secondary || !locator.utility || !locator.special)
                {
                    log.LogError("[Chamber skills] body has no complete SkillLocator; keeping Commando skills");
                    return false;
                }
                if (SkillFamilyField == null)
                {
                    log.LogError("[Chamber skills] GenericSkill._skillFamily not found; keeping Commando skills");
                    return false;
                }
                // The skill defs activate on these named machines; "ChamberUtility" is not
                // required here because it is added below when missing.
                foreach (var machine in new[] { "Weapon", "Body" })
                {
                    if (!HasStateMachine(bodyPrefab, machine))
                    {
                        log.LogError($"[Chamber skills] body has no '{machine}' EntityStateMachine; keeping Commando skills");
                        return false;
                    }
                }

                // Log-and-continue on balance drift: a data typo must not brick the character.
                var issues = ChamberSkillMath.Validate(1.25f);
                // Problems are only warned about; installation continues with whatever values the
                // math class holds.
                if (issues.Count > 0) log.LogWarning("[Chamber skills] balance guard: " + string.Join("; ", issues));

                ChamberKitConfig.Bind();
                bool kit = true;

                // AddStateMachine returns early if a machine with this name exists, so repeated
                // installs add nothing twice.
                if (kit) AddStateMachine(bodyPrefab, UtilityMachine, log);          // before any ContentAddition
                if (!kit && !BuildTrademarkProjectile(log)) return false;
                // The four base states are always registered; the kit's own state types are
                // appended when useKit is true.
                RegisterStates(log, kit);

                // Read from the stock families before SetFamily replaces them, so these are the
                // original icons used as fallbacks when no custom icon loads.
                var icons = new[] { FirstIcon(locator.primary), FirstIcon(locator.secondary), FirstIcon(locator.utility), FirstIcon(locator.special) };

                // No cooldown and one stock, with mustKeyPress false so the skill can fire while
                // the key is held. agile makes cancelSprintingOnActivation false even though
                // cancelSprint is true (true && !true).
                Headhunter = CreateSkill("Headhunter", typeof(FireHeadhunter), "Weapon", InterruptPriority.Any, 0f, 1,
                    true, false, true, new[] { "KEYWORD_AGILE" }, icons[0], agile: true, chamberDef: true);

                if (kit) InstallKitSkills(icons);
                else
                {
                    Trademark = CreateSkill("Trademark", typeof(ThrowTrademark), "Weapon", InterruptPriority.Skill, ChamberSkillMath.TrademarkCooldown, ChamberSkillMath.TrademarkMaxStock,
                        true, true, true, new[] { "CHAMBER_KEYWORD_SLOW" }, icons[1]);
                    Rendezvous = CreateSkill("Rendezvous", typeof(RendezvousState), "Body", InterruptPriority.PrioritySkill, ChamberSkillMath.RendezvousCooldown, 1,
                        false, true, false, new string[0], icons[2]);
                    TourDeForce = CreateSkill("TourDeForce", typeof(FireTourDeForce), "Weapon", InterruptPriority.Skill, ChamberSkillMath.TourDeForceCooldown, ChamberSkillMath.TourDeForceMaxStock,
                        true, true, true, new[] { "KEYWORD_WEAKPOINT", "CHAMBER_KEYWORD_SLOW" }, icons[3]);
                }

                // Each component is added only if absent, keeping the prefab free of duplicates
                // when Install runs again.
                if (!bodyPrefab.GetComponent<ChamberRendezvousAnchor>()) bodyPrefab.AddComponent<ChamberRendezvousAnchor>();
                if (!bodyPrefab.GetComponent<ChamberBodyTag>()) bodyPrefab.AddComponent<ChamberBodyTag>();
                if (!bodyPrefab.GetComponent<ChamberTrapCharges>()) bodyPrefab.AddComponent<ChamberTrapCharges>();

                ChamberServerHooks.Hook();
                ChamberAudio.Init(log);
                ChamberScopeOverlay.Init(log);
                ChamberHud.Init();

                // A new passive struct replaces whatever passive the body had, including its icon.
                locator.passiveSkill = new SkillLocator.PassiveSkill
                {
                    enabled = true, skillNameToken = "CHAMBER_PASSIVE_NAME", skillDescriptionToken = "CHAMBER_PASSIVE_DESC",
                    icon = ChamberSkillIcons.Load("Passive")
                };

                // Each slot gets a fresh single-variant family; if a later call throws, earlier
                // slots keep their new family.
                SetFamily(locator.primary, "ChamberPrimaryFamily", Headhunter);
                SetFamily(locator.secondary, "ChamberSecondaryFamily", Trademark);
                SetFamily(locator.utility, "ChamberUtilityFamily", Rendezvous);
                SetFamily(locator.special, "ChamberSpecialFamily", TourDeForce);

                log.LogInfo("[Chamber skills] installed: Headhunter / Trademark / Rendezvous / Tour De Force");
                return true;
            }
            catch (Exception e)
            {
                log.LogError("[Chamber skills] install failed, keeping Commando skills: " + e);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the slot, family or first skill def is missing, or the variants array
        /// is empty, so CreateSkill falls back to a null icon.
        /// </summary>
        static Sprite FirstIcon(GenericSkill slot)
        {
            var family = slot ? slot.skillFamily : null;
            return family != null && family.variants != null && family.variants.Length > 0 && family.variants[0].skillDef
                ? family.variants[0].skillDef.icon : null;
        }

        /// <summary>
        /// Adds a machine that starts and idles in Idle. It then appends it to
        /// NetworkStateMachine's private array so the machine is synced. For example, a body with 3
        /// networked machines gets a new 4-element array with this one at index 3. Without that
        /// component or field the machine works locally only, which the log line reports.
        /// </summary>
        private static void AddStateMachine(GameObject body, string name, ManualLogSource log)
        {
            if (HasStateMachine(body, name)) return;

            var sm = body.AddComponent<EntityStateMachine>();
            sm.customName = name;
            sm.initialStateType = new SerializableEntityStateType(typeof(Idle));
            sm.mainStateType = new SerializableEntityStateType(typeof(Idle));

            var nsm = body.GetComponent<NetworkStateMachine>();
            var field = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.NonPublic | BindingFlags.Instance);
            if (nsm && field != null && field.GetValue(nsm) is EntityStateMachine[] old)
            {
                var arr = new EntityStateMachine[old.Length + 1];
                old.CopyTo(arr, 0);
                arr[old.Length] = sm;
                field.SetValue(nsm, arr);
            }
            log.LogInfo($"[Chamber skills] added EntityStateMachine '{name}' (networked: {nsm && field != null})");
        }

        /// <summary>
        /// Matches customName exactly and case-sensitively; the first match is enough.
        /// </summary>
        private static bool HasStateMachine(GameObject body, string name)
        {
            foreach (var m in body.GetComponents<EntityStateMachine>())
                if (m.customName == name) return true;
            return false;
        }

        /// <summary>
        /// Returns true at once if the projectile already exists. Otherwise it clones the mine
        /// prefab as a networked prefab, adds the Trademark field component and registers it. The
        /// property is assigned only after registration succeeds.
        /// </summary>
        private static bool BuildTrademarkProjectile(ManualLogSource log)
        {
            if (TrademarkProjectile) return true;
            var source = LegacyResourcesAPI.Load<GameObject>(EngiMinePath);
            if (!source)
            {
                log.LogError("[Chamber skills] 'Prefabs/Projectiles/EngiMine' did not load; keeping Commando skills");
                return false;
            }
            var go = PrefabAPI.InstantiateClone(source, "ChamberTrademarkProjectile", true);
            go.AddComponent<ChamberTrademarkField>();
            if (!ContentAddition.AddProjectile(go)) { log.LogError("[Chamber skills] R2API rejected the Trademark projectile"); return false; }
            TrademarkProjectile = go;
            return true;
        }

        /// <summary>
        /// Builds the kit defs, a stacking streak buff and the follow-up shot, then mirrors three
        /// of the defs into the base properties. Each icon tries a named custom icon first and then
        /// the stock icon for the same slot.
        /// </summary>
        private static void InstallKitSkills(Sprite[] icons)
        {
            ChamberKitSkills.Trademark = CreateSkill("TrademarkKit", typeof(ThrowTrademarkKit), "Weapon",
                InterruptPriority.Skill, 8f, 2,
                true, true, true, new[] { "CHAMBER_KEYWORD_SLOW" }, ChamberSkillIcons.Load("Trademark") ?? icons[1], chamberDef: true);

            // Runs on the added utility machine, so activating it does not interrupt states on
            // "Weapon" or "Body".
            ChamberKitSkills.Rendezvous = CreateSkill("RendezvousKit", typeof(RendezvousKitState), ChamberSkills.UtilityMachine,
                InterruptPriority.PrioritySkill, ChamberKit.RendezvousCooldown, 1,
                false, true, false, new string[0], ChamberSkillIcons.Load("Rendezvous") ?? icons[2], chamberDef: true);
            // Second def, same state, sharing the "RendezvousKit" tokens with a tinted icon.
            ChamberKitSkills.RendezvousActive = CreateSkill("RendezvousKitActive", typeof(RendezvousKitState), ChamberSkills.UtilityMachine,
                InterruptPriority.PrioritySkill, ChamberKit.RendezvousCooldown, 1,
                false, true, false, new string[0],
                ChamberSkillIcons.LoadTinted("Rendezvous", 255, 212, 112) ?? ChamberSkillIcons.Load("Rendezvous") ?? icons[2],
                chamberDef: true, tokenSkill: "RendezvousKit");
            // Set on both utility defs so whichever one the slot holds treats its stock cap the
            // same way.
            ChamberKitSkills.Rendezvous.dontAllowPastMaxStocks = true;
            ChamberKitSkills.RendezvousActive.dontAllowPastMaxStocks = true;

            // stockToConsume 0 means activation does not spend the single stock, while
            // requiredStock stays 1, so the skill still needs a charge to start.
            ChamberKitSkills.TourDeForce = CreateSkill("TourDeForceKit", typeof(TdfPressR), "Weapon",
                InterruptPriority.Skill, ChamberKit.TdfCooldown, 1,
                true, true, false, new[] { "KEYWORD_WEAKPOINT", "CHAMBER_KEYWORD_SLOW" }, ChamberSkillIcons.Load("TourDeForce") ?? icons[3],
                chamberDef: true, stockToConsume: 0);
            // canStack lets the streak count be kept as the buff's stack count; ChamberTdfKit
            // reads it through MarkBuff.
            var markBuff = ScriptableObject.CreateInstance<BuffDef>();
            markBuff.name = "bdChamberTdfStreak";
            markBuff.canStack = true;
            markBuff.isDebuff = false;
            markBuff.buffColor = new Color(1f, 0.83f, 0.44f);
            markBuff.iconSprite = ChamberSkillIcons.Load("TourDeForce") ?? icons[3];
            ContentAddition.AddBuffDef(markBuff);
            ChamberTdfKit.MarkBuff = markBuff;
            // Zero cooldown and one stock, so this def is limited only by its state's own timing.
            ChamberKitSkills.TdfShot = CreateSkill("TdfShot", typeof(FireTdfShot), "Weapon",
                InterruptPriority.Skill, 0f, 1, true, true, true, new[] { "KEYWORD_WEAKPOINT" }, ChamberSkillIcons.Load("TourDeForce") ?? icons[3], chamberDef: true);

            Trademark = ChamberKitSkills.Trademark;
            Rendezvous = ChamberKitSkills.Rendezvous;
            TourDeForce = ChamberKitSkills.TourDeForce;
        }

        /// <summary>
        /// A state that R2API refuses is only logged, so installation goes on with the rest.
        /// </summary>
        private static void RegisterStates(ManualLogSource log, bool useKit)
        {
            Type[] states = new[] { typeof(FireHeadhunter), typeof(ThrowTrademark), typeof(RendezvousState), typeof(FireTourDeForce) };
            if (useKit) states = states.Concat(ChamberKitSkills.States).ToArray();
            foreach (var t in states)
            {
                ContentAddition.AddEntityState(t, out bool added);
                if (!added)
                    log.LogWarning("[Chamber skills] entity state not added: " + t.FullName);
            }
        }

        /// <summary>
        /// Builds and registers one def. chamberDef picks the ChamberSkillDef subclass, and names
        /// get a "Chamber" prefix, so "Trademark" becomes "ChamberTrademark". Text tokens use
        /// tokenSkill when given, which lets two defs share the same name and description. The icon
        /// loaded by name wins over fallbackIcon. Stock rules are fixed at one recharged, one
        /// required and stockToConsume spent per use.
        /// </summary>
        internal static SkillDef CreateSkill(string name, Type state, string machine,
            InterruptPriority priority, float cooldown, int stock, bool isCombat, bool mustKeyPress,
            bool cancelSprint, string[] keywords, Sprite fallbackIcon, bool agile = false, bool chamberDef = false,
            string tokenSkill = null, int stockToConsume = 1)
        {
            SkillDef def = chamberDef ? ScriptableObject.CreateInstance<ChamberSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "Chamber" + name;
            def.name = "Chamber" + name;
            def.skillNameToken = ChamberSkillTokens.NameToken(tokenSkill ?? name);
            def.skillDescriptionToken = ChamberSkillTokens.DescriptionToken(tokenSkill ?? name);
            def.keywordTokens = keywords;
            def.icon = ChamberSkillIcons.Load(name) ?? fallbackIcon;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.interruptPriority = priority;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = stock;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = stockToConsume;
            def.beginSkillCooldownOnSkillEnd = false;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = cancelSprint && !agile;
            def.fullRestockOnAssign = true;
            def.isCombatSkill = isCombat;
            def.mustKeyPress = mustKeyPress;
            def.resetCooldownTimerOnUse = false;
            ContentAddition.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// The family has a single variant with no unlockable, and its viewable node is keyed by
        /// the skill's name token. It is registered before being written into the slot's private
        /// field, replacing the stock family outright.
        /// </summary>
        private static void SetFamily(GenericSkill slot, string familyName, SkillDef def)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            family.variants = new[]
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null),
                },
            };
            ContentAddition.AddSkillFamily(family);
            SkillFamilyField.SetValue(slot, family);
        }

        /// <summary>
        /// Returns false for a missing animator, an unknown layer (GetLayerIndex gives -1) or a
        /// state name whose hash is not on that layer.
        /// </summary>
        internal static bool HasAnimatorState(Animator animator, string layer, string state)
        {
            if (!animator) return false;
            int index = animator.GetLayerIndex(layer);
            return index >= 0 && animator.HasState(index, Animator.StringToHash(state));
        }
    }
}
