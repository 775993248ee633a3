// Stand-in for the game's built-in content (RoR2): LegacyResourcesAPI and the templates the plugin loads by name, built in code under an inactive holder
// (Commando body and master, Engi mine, a plain monster body, the Commando material, camera params, the Railgunner scope overlay).
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using EntityStates.Railgunner.Scope;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Serves only the paths that Ensure fills and gives null for any other path. The game's
        /// LegacyResourcesAPI resolves the legacy Resources paths of all its content.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            Templates.Ensure();
            return Templates.resources.TryGetValue(path, out Object asset) ? asset as T : null;
        }
    }

    internal static class Templates
    {
        internal const string CommandoMaterialKey = "RoR2/Base/Commando/matCommandoDualies.mat";
        internal static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        private static readonly Dictionary<string, GameObject> monsters = new Dictionary<string, GameObject>();
        private static GameObject holder;
        private static Material commandoMaterial;
        private static CharacterCameraParams standardCamera;

        // Bone name, parent name, local position; the names are the ones the game's ChildLocator offers for Commando.
        private static readonly (string, string, Vector3)[] Skeleton =
        {
            ("Root", null, Vector3.zero), ("Pelvis", "Root", new Vector3(0f, 0.95f, 0f)), ("Stomach", "Pelvis", new Vector3(0f, 0.15f, 0f)),
            ("Chest", "Stomach", new Vector3(0f, 0.25f, 0f)), ("Head", "Chest", new Vector3(0f, 0.35f, 0f)), ("HeadCenter", "Head", new Vector3(0f, 0.12f, 0f)),
            ("UpperArmL", "Chest", new Vector3(-0.22f, 0.2f, 0f)), ("LowerArmL", "UpperArmL", new Vector3(0f, -0.28f, 0f)), ("HandL", "LowerArmL", new Vector3(0f, -0.26f, 0f)),
            ("UpperArmR", "Chest", new Vector3(0.22f, 0.2f, 0f)), ("LowerArmR", "UpperArmR", new Vector3(0f, -0.28f, 0f)), ("HandR", "LowerArmR", new Vector3(0f, -0.26f, 0f)),
            ("GunL", "HandL", new Vector3(0f, -0.05f, 0.08f)), ("GunR", "HandR", new Vector3(0f, -0.05f, 0.08f)),
            ("MuzzleLeft", "GunL", new Vector3(0f, 0f, 0.25f)), ("MuzzleRight", "GunR", new Vector3(0f, 0f, 0.25f)), ("MuzzleCenter", "Chest", new Vector3(0f, 0f, 0.4f)),
            ("ThighL", "Pelvis", new Vector3(-0.1f, -0.05f, 0f)), ("CalfL", "ThighL", new Vector3(0f, -0.45f, 0f)), ("FootL", "CalfL", new Vector3(0f, -0.42f, 0f)),
            ("ThighR", "Pelvis", new Vector3(0.1f, -0.05f, 0f)), ("CalfR", "ThighR", new Vector3(0f, -0.45f, 0f)), ("FootR", "CalfR", new Vector3(0f, -0.42f, 0f)),
        };

        internal static void Ensure()
        {
            if (holder) return;
            holder = new GameObject("GameTemplates");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            commandoMaterial = new Material(Shader.Find("HGStandard")) { name = "matCommandoDualies" };
            Addressables.Register(CommandoMaterialKey, commandoMaterial);

            standardCamera = CameraParams("ccpStandard", 60f, new Vector3(0f, 0f, -8f), 0f);
            CharacterCameraParams scopeCamera = CameraParams("ccpRailgunnerScopeHeavy", 15f, new Vector3(0f, 0f, 0.2f), 0f);
            GameObject overlay = ScopeOverlay();
            EntityStateCatalog.SetConfiguration(typeof(ActiveScopeHeavy), state =>
            {
                BaseScopeState scope = (BaseScopeState)state;
                scope.scopeOverlayPrefab = overlay;
                scope.cameraParams = scopeCamera;
            });

            GameObject commandoBody = BuildBody("CommandoBody", "COMMANDO_BODY_NAME", 110f, true);
            resources["Prefabs/CharacterBodies/CommandoBody"] = commandoBody;
            resources["Prefabs/CharacterMasters/CommandoMaster"] = BuildMaster("CommandoMaster", commandoBody);
            resources["Prefabs/Projectiles/EngiMine"] = EngiMine();
        }

        internal static GameObject MonsterBody(string bodyName)
        {
            Ensure();
            if (!monsters.TryGetValue(bodyName, out GameObject prefab) || !prefab)
                monsters[bodyName] = prefab = BuildBody(bodyName, bodyName.ToUpperInvariant() + "_NAME", 480f, false);
            return prefab;
        }

        internal static GameObject BuildMaster(string masterName, GameObject bodyPrefab)
        {
            GameObject master = Child(holder.transform, masterName, Vector3.zero);
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            master.AddComponent<Inventory>();
            return master;
        }

        private static void SetPrivate(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static CharacterCameraParams CameraParams(string name, float fov, Vector3 cameraPos, float pivotOffset)
        {
            CharacterCameraParams ccp = ScriptableObject.CreateInstance<CharacterCameraParams>();
            ccp.name = name;
            ccp.data = new CharacterCameraParamsData
            {
                pivotVerticalOffset = new BlendableFloat { value = pivotOffset, alpha = 1f },
                idealLocalCameraPos = new BlendableVector3 { value = cameraPos, alpha = 1f },
                fov = new BlendableFloat { value = fov, alpha = 1f }
            };
            return ccp;
        }

        private static GameObject ScopeOverlay()
        {
            GameObject overlay = new GameObject("RailgunnerScopeHeavyOverlay", typeof(RectTransform));
            overlay.transform.SetParent(holder.transform, false);
            GameObject reticle = new GameObject("ScopeReticle", typeof(RectTransform), typeof(Image));
            reticle.transform.SetParent(overlay.transform, false);
            GameObject vignette = new GameObject("ScopeVignette", typeof(RectTransform), typeof(Image));
            vignette.transform.SetParent(overlay.transform, false);
            vignette.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
            return overlay;
        }

        /// <summary>
        /// Built only from a controller, damage fields and ProjectileSimple motion. The game's
        /// EngiMine prefab also sticks on impact and runs its own arming and detonation states, and
        /// none of these exist on this template.
        /// </summary>
        private static GameObject EngiMine()
        {
            GameObject mine = Child(holder.transform, "EngiMine", Vector3.zero);
            mine.AddComponent<NetworkIdentity>();
            mine.AddComponent<ProjectileController>();
            mine.AddComponent<ProjectileDamage>();
            mine.AddComponent<ProjectileSimple>().desiredForwardSpeed = 25f;
            SphereCollider collider = mine.AddComponent<SphereCollider>();
            collider.radius = 0.3f;
            collider.isTrigger = true;
            return mine;
        }

        private static SkillDef Skill(string name, System.Type state, string machine, float cooldown, int stock, bool mustKeyPress)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = name;
            def.skillName = name;
            def.skillNameToken = name.ToUpperInvariant() + "_NAME";
            def.skillDescriptionToken = name.ToUpperInvariant() + "_DESCRIPTION";
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = stock;
            def.mustKeyPress = mustKeyPress;
            return def;
        }

        private static GenericSkill Slot(GameObject body, string skillName, SkillDef def)
        {
            GenericSkill slot = body.AddComponent<GenericSkill>();
            slot.skillName = skillName;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = body.name + skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            SetPrivate(slot, "_skillFamily", family);
            return slot;
        }

        private static EntityStateMachine Machine(GameObject body, string name, System.Type main)
        {
            EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(main);
            machine.mainStateType = new SerializableEntityStateType(main);
            return machine;
        }

        private static HurtBox MakeHurtBox(Transform bone, string name, float radius, HurtBox.DamageModifier modifier, HealthComponent health)
        {
            GameObject box = Child(bone, name, Vector3.zero);
            box.layer = LayerIndex.entityPrecise.intVal;
            SphereCollider collider = box.AddComponent<SphereCollider>();
            collider.radius = radius;
            collider.isTrigger = true;
            HurtBox hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = modifier;
            return hurtBox;
        }

        // A body whose root sits at its core, one metre above its feet, with a model carrying the parts the game's bodies carry.
        private static GameObject BuildBody(string name, string token, float maxHealth, bool commando)
        {
            GameObject body = Child(holder.transform, name, Vector3.zero);
            body.AddComponent<NetworkIdentity>();
            CharacterBody characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = token;
            characterBody.subtitleNameToken = token.Replace("_NAME", "_SUBTITLE");
            characterBody.baseMaxHealth = maxHealth;
            body.AddComponent<TeamComponent>();
            HealthComponent health = body.AddComponent<HealthComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterMotor>();
            CharacterDirection direction = body.AddComponent<CharacterDirection>();
            EntityStateMachine bodyMachine = Machine(body, "Body", typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = Machine(body, "Weapon", typeof(Idle));
            SetPrivate(body.AddComponent<NetworkStateMachine>(), "stateMachines", new[] { bodyMachine, weaponMachine });
            SkillLocator locator = body.AddComponent<SkillLocator>();
            if (commando)
            {
                // The secondary and special reuse FirePistol2, and the roll runs Idle. The game's
                // Commando skills enter FireFMJ, FireBarrage and DodgeState instead.
                locator.primary = Slot(body, "FirePistol", Skill("CommandoBodyFirePistol", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), "Weapon", 0f, 1, false));
                locator.secondary = Slot(body, "FireFMJ", Skill("CommandoBodyFireFMJ", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), "Weapon", 3f, 1, true));
                locator.utility = Slot(body, "Roll", Skill("CommandoBodyRoll", typeof(Idle), "Body", 4f, 1, true));
                locator.special = Slot(body, "Barrage", Skill("CommandoBodyBarrage", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), "Weapon", 9f, 1, true));
            }
            characterBody.aimOriginTransform = Child(body.transform, "AimOrigin", new Vector3(0f, 0.5f, 0f)).transform;
            CameraTargetParams cameraTarget = body.AddComponent<CameraTargetParams>();
            cameraTarget.cameraParams = standardCamera;
            cameraTarget.cameraPivotTransform = Child(body.transform, "CameraPivot", new Vector3(0f, 0.5f, 0f)).transform;

            Transform modelBase = Child(body.transform, "ModelBase", new Vector3(0f, -1f, 0f)).transform;
            GameObject model = Child(modelBase, commando ? "mdlCommando" : "mdl" + name.Replace("Body", ""), Vector3.zero);
            ModelLocator modelLocator = body.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;
            direction.targetTransform = modelBase;

            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
            foreach ((string bone, string parent, Vector3 position) in Skeleton)
            {
                bones[bone] = Child(parent == null ? model.transform : bones[parent], bone, position).transform;
                pairs.Add(new ChildLocator.NameTransformPair { name = bone, transform = bones[bone] });
            }
            pairs.Add(new ChildLocator.NameTransformPair { name = "Base", transform = bones["Root"] });

            HurtBox main = MakeHurtBox(bones["Chest"], "MainHurtBox", 0.45f, RoR2.HurtBox.DamageModifier.Normal, health);
            HurtBox head = MakeHurtBox(bones["Head"], "HeadHurtBox", 0.2f, RoR2.HurtBox.DamageModifier.SniperTarget, health);
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { main, head };
            group.mainHurtBox = main;
            group.bullseyeCount = 2;
            main.hurtBoxGroup = head.hurtBoxGroup = group;
            main.indexInGroup = 0;
            head.indexInGroup = 1;
            pairs.Add(new ChildLocator.NameTransformPair { name = "MainHurtBox", transform = main.transform });
            pairs.Add(new ChildLocator.NameTransformPair { name = "HeadHurtBox", transform = head.transform });
            SetPrivate(model.AddComponent<ChildLocator>(), "transformPairs", pairs.ToArray());

            GameObject mesh = Child(model.transform, commando ? "CommandoMesh" : name + "Mesh", Vector3.zero);
            SkinnedMeshRenderer meshRenderer = mesh.AddComponent<SkinnedMeshRenderer>();
            meshRenderer.sharedMaterial = commandoMaterial;
            GameObject gun = Child(bones["GunR"], "GunMeshR", Vector3.zero);
            gun.AddComponent<MeshFilter>();
            MeshRenderer gunRenderer = gun.AddComponent<MeshRenderer>();
            gunRenderer.sharedMaterial = commandoMaterial;

            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = characterBody;
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = meshRenderer, defaultMaterial = commandoMaterial },
                new CharacterModel.RendererInfo { renderer = gunRenderer, defaultMaterial = commandoMaterial }
            };
            if (commando) characterModel.itemDisplayRuleSet = CommandoDisplayRules(model.transform);
            FootstepHandler footsteps = model.AddComponent<FootstepHandler>();
            footsteps.baseFootstepString = "footstep";
            footsteps.sprintFootstepOverrideString = "footstep_sprint";
            footsteps.enableFootstepDust = true;
            return body;
        }

        private static ItemDisplayRuleSet CommandoDisplayRules(Transform model)
        {
            ItemDisplayRuleSet rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            rules.name = "idrsCommando";
            // Holds only four item and equipment groups, while the game's idrsCommando has display
            // rules for most items and equipment.
            rules.keyAssetRuleGroups = new[]
            {
                DisplayGroup(Item("Syringe", "ITEM_SYRINGE_NAME"), "DisplaySyringe", "ThighR", new Vector3(0.05f, 0.1f, 0.07f), new Vector3(345f, 25f, 0f), 0.1f),
                DisplayGroup(Item("Hoof", "ITEM_HOOF_NAME"), "DisplayHoof", "CalfL", new Vector3(0f, 0.35f, -0.05f), new Vector3(75f, 0f, 0f), 0.08f),
                DisplayGroup(Item("Bear", "ITEM_BEAR_NAME"), "DisplayBear", "Chest", new Vector3(0f, 0.2f, 0.15f), Vector3.zero, 0.15f),
                DisplayGroup(Equipment("CommandMissile", "EQUIPMENT_COMMANDMISSILE_NAME"), "DisplayMissileRack", "Chest", new Vector3(0f, 0.3f, -0.2f), new Vector3(90f, 180f, 0f), 0.3f),
            };
            return rules;
        }

        private static Object Item(string name, string token)
        {
            ItemDef item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            item.nameToken = token;
            return item;
        }

        private static Object Equipment(string name, string token)
        {
            EquipmentDef equipment = ScriptableObject.CreateInstance<EquipmentDef>();
            equipment.name = name;
            equipment.nameToken = token;
            return equipment;
        }

        private static ItemDisplayRuleSet.KeyAssetRuleGroup DisplayGroup(Object key, string prefabName, string childName, Vector3 pos, Vector3 angles, float scale)
        {
            GameObject follower = Child(holder.transform, prefabName, Vector3.zero);
            follower.AddComponent<MeshFilter>();
            follower.AddComponent<MeshRenderer>().sharedMaterial = commandoMaterial;
            ItemDisplayRule rule = new ItemDisplayRule
            {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = follower,
                followerPrefabAddress = new AssetReferenceGameObject(""),
                childName = childName,
                localPos = pos,
                localAngles = angles,
                localScale = Vector3.one * scale
            };
            return new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = key, displayRuleGroup = new DisplayRuleGroup { rules = new[] { rule } } };
        }
    }
}
