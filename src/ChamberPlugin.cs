/*
 * Registers a new survivor by cloning Commando's body and master prefabs in Awake, giving the
 * clones new tokens, a higher attack speed and new skills, then adding the body, master and a
 * SurvivorDef through R2API. The visual model is swapped in later: a content pack provider created
 * in Awake loads an asset bundle and calls back ApplyChamberModel with the model prefab, and
 * RegisterKitPrefab once per kit prefab. ApplyChamberModel puts the new model under Commando's
 * model base and sets up its materials, renderer infos, hurtboxes, child-locator anchors and skin.
 * It then points the body's components at it, destroys Commando's model and builds a matching
 * lobby display. bodyPrefab, displayPrefab and survivorDef are the state shared between Awake and
 * these callbacks, so Awake must complete first. At runtime, kit events toggle the rifle and
 * pistol props and animator bools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using ChamberMod.Skills;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ChamberMod
{
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    internal sealed class ChamberPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "vantor.chamber";
        private const string PluginName = "Chamber";
        private const string PluginVersion = "0.1.0";
        /// <summary>
        /// BodyToken is both the display name token and the key OnBodyStartGlobal uses to recognise
        /// this survivor's live bodies.
        /// </summary>
        private const string BodyToken = "CHAMBER_BODY_NAME";
        private const string DescriptionToken = "CHAMBER_DESCRIPTION";
        private const string OutroToken = "CHAMBER_OUTRO";
        private const string OutroFailureToken = "CHAMBER_OUTRO_FAILURE";
        private const string SubtitleToken = "CHAMBER_BODY_SUBTITLE";
        /// <summary>
        /// Set in Awake and read by ApplyChamberModel, which throws if bodyPrefab, displayPrefab or
        /// survivorDef is unset.
        /// </summary>
        private GameObject bodyPrefab;
        private GameObject displayPrefab;
        private SurvivorDef survivorDef;

        // Mesh-section names from the rip, not the material names.
        private const string GlassSection = "TP_Deadeye_S0_Skelmesh.001";
        /// <summary>
        /// Addressables key of the material whose shader and remaining property values each
        /// converted material copies.
        /// </summary>
        private const string TemplateMaterialKey = "RoR2/Base/Commando/matCommandoDualies.mat";
        /// <summary>
        /// Loaded on the first ConvertToHopooMaterials call and reused by later calls; stays null
        /// if loading fails.
        /// </summary>
        private Material hopooTemplate;
        /// <summary>
        /// Maps a source material to its converted counterpart, so a material shared by several
        /// renderers, or by both the body and lobby models, is converted once and the same instance
        /// is reused.
        /// </summary>
        private readonly Dictionary<Material, Material> hopooMaterials = new Dictionary<Material, Material>();

        /// <summary>
        /// Adds the English token table and each translation under its language key, then writes a
        /// language folder with a language.json and an icon into BepInEx's cache and adds its root
        /// to the game's language folder search.
        /// </summary>
        private void RegisterTexts()
        {
            // A new dictionary is built from each table, so the shared static table itself is not
            // the object handed to LanguageAPI.
            LanguageAPI.Add(new Dictionary<string, string>(ChamberSkillTokens.English));
            foreach (var translation in ChamberSkillTokens.Translations)
                LanguageAPI.Add(new Dictionary<string, string>(translation.Value), translation.Key);
            // Any failure in the file steps only logs a warning; the tokens added above stay
            // registered.
            try
            {
                // The root is what gets registered below; uk is the subfolder for the single
                // language written here.
                string root = System.IO.Path.Combine(BepInEx.Paths.CachePath, "ChamberLanguage");
                string dir = System.IO.Path.Combine(root, "uk");
                System.IO.Directory.CreateDirectory(dir);
                // Rewritten on each start; UTF8Encoding(false) writes no byte-order mark, so the
                // file begins directly with the opening brace.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "language.json"),
                    "{\n\t\"language\" : {\n\t\t\"selfname\": \"Українська\"\n\t}\n}\n",
                    new System.Text.UTF8Encoding(false));
                string icon = System.IO.Path.Combine(dir, "icon.png");
                // The icon is written only when absent, so an existing icon file is kept.
                if (!System.IO.File.Exists(icon))
                    System.IO.File.WriteAllBytes(icon, UkrainianFlag());
                // Subscribed only after the files are written; if any step above throws, the root
                // is not added.
                Language.collectLanguageRootFolders += (List<string> folders) => folders.Add(root);
            }
            catch (Exception ex) { Logger.LogWarning("[Chamber] Ukrainian language folder not added: " + ex.Message); }
        }

        /// <summary>16×11 flag icon for the language menu.</summary>
        private static byte[] UkrainianFlag()
        {
            // Builds a 16 by 11 RGBA32 texture without mipmaps. SetPixel counts rows from the
            // bottom, so rows 0 to 5 (six rows) get the yellow color and rows 6 to 10 (five rows)
            // get the blue one.
            var bitmap = new Texture2D(16, 11, TextureFormat.RGBA32, false);
            for (int y = 0; y < 11; y++) for (int x = 0; x < 16; x++)
                bitmap.SetPixel(x, y, y >= 6
                    ? new Color32(0, 87, 183, 255) : new Color32(255, 215, 0, 255));
            // Only the PNG bytes are kept, so the texture is destroyed right after encoding.
            byte[] png = ImageConversion.EncodeToPNG(bitmap);
            UnityEngine.Object.Destroy(bitmap);
            return png;
        }

        /// <summary>
        /// Removes the global body-start handler added in Awake, so the static event stops calling
        /// into this plugin after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            CharacterBody.onBodyStartGlobal -= OnBodyStartGlobal;
        }

        /// <summary>
        /// The order matters. Patches, networking and hooks come first, then texts, then the cloned
        /// prefabs and SurvivorDef, and last the content pack provider whose callbacks need
        /// bodyPrefab, displayPrefab and survivorDef set. Each early return logs an error and skips
        /// everything after it, including the provider subscription.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo(string.Format("[Chamber] plugin awake at {0:F1} s after the game started", Time.realtimeSinceStartup));
            ChamberStartupFix.Apply(Logger);
            ChamberDeadeyeLock.Apply(Logger);
            ChamberNet.Register();
            ChamberKitVisuals.Hook();
            ChamberTdfInflictor.Apply(new HarmonyLib.Harmony("vantor.chamber.net"), Logger);
            // The timer starts at plugin start and is disposed when RoR2Application.onLoad fires,
            // right after item displays are applied.
            var startTimer = ChamberStartTimer.Start(Time.realtimeSinceStartup);
            RoR2Application.onLoad += () => { ChamberItemDisplays.Apply(Logger); startTimer.Dispose(); };
            CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;
            ChamberDebugCommands.Register();
            // Kit events drive visuals: equipping or holstering Tour De Force swaps the prop
            // renderers, and a scope change sets the rifleScoped animator bool.
            ChamberKitEvents.TourDeForceEquipped += (CharacterBody body) => this.SetRifleVisible(body, true);
            ChamberKitEvents.TourDeForceHolstered += (CharacterBody body) => this.SetRifleVisible(body, false);
            ChamberKitEvents.TourDeForceScopeChanged += (CharacterBody body, bool scoped) => SetAnimatorBool(body, "rifleScoped", scoped);
            ChamberModelProbe.Log = Logger;
            Logger.LogInfo("[Chamber] registering survivor gameplay prototype");
            RegisterTexts();
            // Commando's body and master are the templates; nothing else is registered if either
            // fails to load.
            GameObject commandoBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            GameObject commandoMaster = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMaster");
            if (!commandoBody || !commandoMaster)
            {
                Logger.LogError("[Chamber] could not load Commando body/master templates");
                return;
            }
            // The third argument registers the clone as a network prefab, unlike the display clone
            // below, which passes false.
            GameObject clonedBody = PrefabAPI.InstantiateClone(commandoBody, "ChamberBody", true);
            CharacterBody characterBody = clonedBody.GetComponent<CharacterBody>();
            if (!characterBody)
            {
                Logger.LogError("[Chamber] cloned body has no CharacterBody component");
                return;
            }
            characterBody.baseNameToken = BodyToken;
            characterBody.subtitleNameToken = SubtitleToken;
            // Example: a base attack speed of 1.0 becomes 1.3.
            characterBody.baseAttackSpeed *= 1.30f;
            Sprite portrait = ChamberSkillIcons.Load("Portrait");
            // Only the sprite's texture becomes the portrait; its filter mode is switched to
            // bilinear first.
            if (portrait) { portrait.texture.filterMode = FilterMode.Bilinear; characterBody.portraitIcon = portrait.texture; }
            bodyPrefab = clonedBody;

            GameObject clonedMaster = PrefabAPI.InstantiateClone(commandoMaster, "ChamberMaster", true);
            CharacterMaster characterMaster = clonedMaster.GetComponent<CharacterMaster>();
            if (!characterMaster)
            {
                Logger.LogError("[Chamber] cloned master has no CharacterMaster component");
                return;
            }
            // The cloned master now spawns the cloned body instead of Commando's.
            characterMaster.bodyPrefab = clonedBody;
            ChamberSkills.Install(clonedBody, Logger);

            ModelLocator modelLocator = clonedBody.GetComponent<ModelLocator>();
            if (!modelLocator || !modelLocator.modelTransform)
            {
                Logger.LogError("[Chamber] cloned body has no model transform");
                return;
            }
            // A display cloned from Commando's model without network registration;
            // ApplyChamberModel later replaces it with one built from the bundle model.
            displayPrefab = PrefabAPI.InstantiateClone(modelLocator.modelTransform.gameObject, "ChamberDisplayModel", false);

            // Both additions run before the check, so the log reports the body and master results
            // together.
            bool bodyAdded = ContentAddition.AddBody(clonedBody);
            bool masterAdded = ContentAddition.AddMaster(clonedMaster);
            if (!bodyAdded || !masterAdded)
            {
                Logger.LogError(string.Format("[Chamber] content registration failed (body={0}, master={1})", bodyAdded, masterAdded));
                return;
            }

            survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.cachedName = PluginName;
            survivorDef.bodyPrefab = clonedBody;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.displayNameToken = BodyToken;
            survivorDef.descriptionToken = DescriptionToken;
            survivorDef.outroFlavorToken = OutroToken;
            survivorDef.mainEndingEscapeFailureFlavorToken = OutroFailureToken;
            // Color components are in the 0 to 1 range.
            survivorDef.primaryColor = new Color(0.72f, 0.55f, 0.35f);
            if (!ContentAddition.AddSurvivorDef(survivorDef))
            {
                Logger.LogError("[Chamber] R2API rejected the SurvivorDef");
                return;
            }

            // The bundle path is resolved now and captured by the provider lambda below.
            string bundlePath = ChamberFiles.Find("AssetBundles", "chamberassets");
            // The provider is created when the content manager collects providers. It receives the
            // logger, the bundle path and the two callbacks that finish the model and register kit
            // prefabs.
            ContentManager.collectContentPackProviders += (ContentManager.AddContentPackProviderDelegate addContentPackProvider) =>
                addContentPackProvider(new ChamberContentProvider(Logger, bundlePath, ApplyChamberModel, RegisterKitPrefab));

            Logger.LogInfo("[Chamber] survivor registered; loading Unity model AssetBundle before catalogs");
        }

        /// <summary>
        /// Called back by the content provider with the bundle's model prefab. It edits bodyPrefab
        /// in place: the new model takes Commando's position under the same base, and Commando's
        /// model is destroyed only after everything that reads it has run. Throws on missing inputs
        /// or failed validation.
        /// </summary>
        private void ApplyChamberModel(GameObject modelPrefab)
        {
            ModelLocator templateLocator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
            Transform oldModel = templateLocator ? templateLocator.modelTransform : null;
            // Every piece of template state from Awake, plus the old model, must exist; otherwise
            // it throws before anything is changed.
            if (!bodyPrefab || !displayPrefab || !survivorDef || !modelPrefab || !oldModel)
                throw new InvalidOperationException("A survivor template or the Chamber model prefab is missing");
            // The child locator pairs are written through reflection, so a missing field is
            // reported here, before any model is built.
            if (ChildLocatorPairsField == null)
                throw new MissingFieldException(typeof(ChildLocator).FullName, "transformPairs");

            // If the locator has no model base set, the old model's parent is used as the base.
            Transform modelBase = templateLocator.modelBaseTransform ? templateLocator.modelBaseTransform : oldModel.parent;
            if (!modelBase)
                throw new InvalidOperationException("Commando ModelLocator has no model base transform");
            // Captured before the old model is destroyed, so the new model keeps Commando's local
            // offset and facing under the base.
            Vector3 localPosition = oldModel.localPosition;
            Quaternion localRotation = oldModel.localRotation;
            CharacterModel commandoModel = oldModel.GetComponent<CharacterModel>();

            GameObject chamberModel = UnityEngine.Object.Instantiate(modelPrefab, modelBase, false);
            chamberModel.name = "ChamberModel";
            chamberModel.transform.localPosition = localPosition;
            chamberModel.transform.localRotation = localRotation;
            // Config must be bound before ModelScale is read. Example: a value of 1.1 makes the
            // prefab's own scale 10 percent larger on every axis.
            ChamberKitConfig.Bind();
            chamberModel.transform.localScale *= ChamberKitConfig.ModelScale.Value;

            Animator animator = chamberModel.GetComponent<Animator>();
            SkinnedMeshRenderer[] renderers = chamberModel.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Exactly four skinned renderers are required; any other count, or a missing or
            // invalid avatar or controller, fails validation.
            if (!animator || !animator.avatar || !animator.avatar.isValid || !animator.runtimeAnimatorController || renderers.Length != 4)
            {
                var failure = new InvalidOperationException("Chamber prefab validation failed (animator=" + (bool)animator +
                    ", avatar=" + (animator && animator.avatar ? animator.avatar.name : "none") +
                    ", controller=" + (animator && animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "none") +
                    ", " + string.Format("skinnedRenderers={0})", renderers.Length));
                // The instance is destroyed before throwing, so no half-built model is left under
                // the body prefab's base.
                UnityEngine.Object.DestroyImmediate(chamberModel);
                throw failure;
            }

            CharacterModel characterModel = chamberModel.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = chamberModel.AddComponent<CharacterModel>();
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
            characterModel.autoPopulateLightInfos = true;

            // Item display rules live on a clone of Commando's rule set.
            if (commandoModel)
            {
                // Cloned so that Chamber's rules can be edited without touching Commando's set;
                // ChamberItemDisplays receives the same instance.
                var idrs = UnityEngine.Object.Instantiate(commandoModel.itemDisplayRuleSet);
                idrs.name = "idrsChamber";
                characterModel.itemDisplayRuleSet = idrs;
                ChamberItemDisplays.Rules = idrs;
            }

            // The rip's Standard materials are converted to Commando's HGStandard shader.
            ConvertToHopooMaterials(chamberModel.transform);
            // Built from VisibleRenderers, so the rifle renderers and the glass section are left
            // out of the base renderer list.
            CharacterModel.RendererInfo[] chamberInfos = CreateRendererInfos(VisibleRenderers(chamberModel.transform));
            characterModel.baseRendererInfos = chamberInfos;
            SetupChamberHurtboxes(chamberModel.transform, bodyPrefab.GetComponent<HealthComponent>());
            // Passing the old model lets the anchors copy Commando's frames; this must run before
            // the old model is destroyed.
            ConfigureChildLocator(chamberModel.transform, oldModel);
            ConfigureChamberSkin(chamberModel.transform, characterModel, chamberInfos, "body");

            // From here on, the body prefab's ModelLocator points at the new model.
            templateLocator.modelTransform = chamberModel.transform;
            templateLocator.modelBaseTransform = modelBase;
            CharacterDirection direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction)
            {
                // Turning is applied to the model base, and the animator's root rotation no longer
                // drives the direction.
                direction.targetTransform = modelBase;
                direction.modelAnimator = animator;
                direction.overrideAnimatorForwardTransform = null;
                direction.driveFromRootRotation = false;
            }

            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            if (body)
            {
                // The aim origin must survive the removal of the Commando model.
                body.canAimWhileRunning = true;
                // This runs before the old model is destroyed, so a transform inside it can be
                // re-created on the body at the same world position.
                body.aimOriginTransform = KeepOutsideModel(body.aimOriginTransform, oldModel, "AimOrigin");
            }
            CameraTargetParams cameraParams = bodyPrefab.GetComponent<CameraTargetParams>();
            if (cameraParams)
                cameraParams.cameraPivotTransform = KeepOutsideModel(cameraParams.cameraPivotTransform, oldModel, "CameraPivot");

            // The rifle is an item model: visible only while Tour De Force is held.
            SetPropActive(chamberModel.transform, RiflePrefix, false);
            // The card and lobby props are hidden on the in-game model; only the lobby display may
            // show the lobby prop.
            SetPropActive(chamberModel.transform, "ChamberCard", false);
            SetPropActive(chamberModel.transform, "ChamberLobby", false);
            // The driver is passed to ChamberRagdoll.Add in its behaviour array; the returned part
            // count is only logged.
            var driver = chamberModel.AddComponent<ChamberAnimationDriver>();
            int ragdollBones = ChamberRagdoll.Add(chamberModel.transform, new MonoBehaviour[] { driver });
            Logger.LogInfo($"[Chamber] ragdoll: {ragdollBones} parts");
            var chamberProbe = chamberModel.AddComponent<ChamberModelProbe>();
            chamberProbe.context = "body";
            // Footstep sound strings and dust settings are copied from Commando's handler; if
            // Commando has none, the new model gets no handler.
            var commandoFootsteps = oldModel.GetComponent<RoR2.FootstepHandler>();
            if (commandoFootsteps)
            {
                var chamberFS = chamberModel.AddComponent<RoR2.FootstepHandler>();
                chamberFS.baseFootstepString = commandoFootsteps.baseFootstepString;
                chamberFS.baseFootliftString = commandoFootsteps.baseFootliftString;
                chamberFS.sprintFootstepOverrideString = commandoFootsteps.sprintFootstepOverrideString;
                chamberFS.sprintFootliftOverrideString = commandoFootsteps.sprintFootliftOverrideString;
                chamberFS.enableFootstepDust = commandoFootsteps.enableFootstepDust;
                chamberFS.footstepDustPrefab = commandoFootsteps.footstepDustPrefab;
            }
            Logger.LogInfo("[Chamber] footsteps: " + (commandoFootsteps ? $"'{commandoFootsteps.baseFootstepString}'" : "Commando has no FootstepHandler"));
            // Everything that reads oldModel (pose, frames, aim origin, camera pivot, footsteps)
            // runs above this point.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            // The display is built from the bundle prefab, then replaces both the field and the
            // SurvivorDef's display prefab.
            GameObject display = BuildChamberDisplayPrefab(modelPrefab);
            if (!display)
                throw new InvalidOperationException("Could not create the Chamber lobby display prefab");
            displayPrefab = display;
            survivorDef.displayPrefab = display;

            Logger.LogInfo("[Chamber] replaced Commando visuals: avatar=" + animator.avatar.name +
                string.Format(", controller={0}, renderers={1}, ", animator.runtimeAnimatorController.name, chamberInfos.Length) +
                string.Format("modelScale={0}", chamberModel.transform.localScale));
        }

        private GameObject BuildChamberDisplayPrefab(GameObject modelPrefab)
        {
            // A separate non-networked clone with the same scale, materials, renderer infos, child
            // locator and skin steps as the body model, but with no hurtboxes or Commando frames.
            // Returns null if cloning fails.
            GameObject display = PrefabAPI.InstantiateClone(modelPrefab, "ChamberDisplayModel", false);
            if (!display) return null;
            display.transform.localScale *= ChamberKitConfig.ModelScale.Value;
            CharacterModel characterModel = display.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = display.AddComponent<CharacterModel>();
            ConvertToHopooMaterials(display.transform);
            characterModel.baseRendererInfos = CreateRendererInfos(VisibleRenderers(display.transform));
            // No Commando model is passed, so the height ratio stays 1, anchors take the model's
            // own rotation, and the anchor files are read but not written.
            ConfigureChildLocator(display.transform);
            ConfigureChamberSkin(display.transform, characterModel, characterModel.baseRendererInfos, "lobby display");
            // The rifle shows in the lobby only when a lobby controller is loaded, because Unity's
            // implicit bool conversion on the controller is the active flag.
            SetPropActive(display.transform, RiflePrefix, ChamberContentProvider.LobbyController);
            SetPropActive(display.transform, "ChamberCard", false);
            Animator displayAnimator = display.GetComponent<Animator>();
            // With a lobby controller, the display uses it and gets the lobby effects; without
            // one, the lobby prop is hidden instead.
            if (displayAnimator && ChamberContentProvider.LobbyController)
            {
                displayAnimator.runtimeAnimatorController = ChamberContentProvider.LobbyController;
                display.AddComponent<ChamberLobbyFx>();
            }
            else
                SetPropActive(display.transform, "ChamberLobby", false);
            display.AddComponent<ChamberAnimationDriver>();
            var probe = display.AddComponent<ChamberModelProbe>(); probe.context = "lobby display";
            return display;
        }

        /// <summary>
        /// Gives the model a skin controller with a single default skin whose params carry the
        /// given renderer infos, and sets the same array as the model's base infos. An existing
        /// controller on the root is reused, but its skin list is replaced.
        /// </summary>
        private void ConfigureChamberSkin(Transform modelRoot, CharacterModel characterModel, CharacterModel.RendererInfo[] rendererInfos, string target)
        {
            ModelSkinController controller = modelRoot.GetComponent<ModelSkinController>();
            if (!controller) controller = modelRoot.gameObject.AddComponent<ModelSkinController>();
            SkinDefParams assets = ScriptableObject.CreateInstance<SkinDefParams>();
            assets.rendererInfos = rendererInfos;
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "ChamberDefaultSkin";
            skin.rootObject = modelRoot.gameObject;
            skin.skinDefParams = assets;
            skin.nameToken = BodyToken;
            controller.skins = new SkinDef[] { skin };
            characterModel.baseRendererInfos = rendererInfos;
            Logger.LogInfo($"[Chamber] configured one-skin model controller on {target} ({rendererInfos.Length} renderers)");
        }

        /// <summary>
        /// Sets the active state of each transform under the root, inactive ones included, whose
        /// name starts with the prefix (ordinal and case-sensitive) and which carries a Renderer;
        /// matching bones or empty objects are left alone. Example: the prefix ChamberTourDeForce
        /// matches ChamberTourDeForce_Mesh but not chambertourdeforce.
        /// </summary>
        private static void SetPropActive(Transform modelRoot, string prefix, bool active)
        {
            foreach (Transform child in modelRoot.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.StartsWith(prefix, StringComparison.Ordinal) && child.GetComponent<Renderer>())
                    child.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Shows one prop and hides the other: rifle shown means pistol hidden, and the reverse.
        /// The state is mirrored in the rifleEquipped bool, and holstering also clears rifleScoped.
        /// Config is reloaded on equip. Does nothing if the body has no model.
        /// </summary>
        private void SetRifleVisible(CharacterBody body, bool equipped)
        {
            Transform modelRoot = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!modelRoot) return;
            if (equipped) ChamberKitConfig.Reload();
            SetPropActive(modelRoot, RiflePrefix, equipped);
            SetPropActive(modelRoot, PistolPrefix, !equipped);
            SetAnimatorBool(body, "rifleEquipped", equipped);
            if (!equipped) SetAnimatorBool(body, "rifleScoped", false);
            Logger.LogInfo("[Chamber] Tour De Force rifle " + (equipped ? "shown" : "hidden") + " on " + body.name);
        }

        /// <summary>
        /// Sets the bool only if the animator's controller declares a Bool parameter with that
        /// name, so controllers without it are left untouched.
        /// </summary>
        private static void SetAnimatorBool(CharacterBody body, string name, bool value)
        {
            Transform modelRoot = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            Animator animator = modelRoot ? modelRoot.GetComponent<Animator>() : null;
            if (!animator) return;
            foreach (var p in animator.parameters)
                if (p.name == name && p.type == AnimatorControllerParameterType.Bool) { animator.SetBool(name, value); return; }
        }

        /// <summary>
        /// Callback from the content provider for each named kit prefab; every prefab is
        /// registered, but only the trap and anchor have their materials converted.
        /// </summary>
        private void RegisterKitPrefab(string name, GameObject prefab)
        {
            // Trap and anchor prefabs get the same Hopoo materials as the model.
            if (name == "ChamberTrap" || name == "ChamberAnchor")
                ConvertToHopooMaterials(prefab.transform);
            ChamberKitAssets.Register(name, prefab);
            Logger.LogInfo("[Chamber] kit prefab registered: " + name);
        }

        /// <summary>
        /// Name prefixes of the rifle and pistol props, which SetRifleVisible toggles against each
        /// other.
        /// </summary>
        private const string RiflePrefix = "ChamberTourDeForce";
        private const string PistolPrefix = "ChamberHeadhunter";
        /// <summary>
        /// Collects the renderers the CharacterModel manages, inactive children included. Rifle
        /// renderers are skipped so their visibility stays under SetRifleVisible, and the glass
        /// section is disabled and skipped.
        /// </summary>
        private static Renderer[] VisibleRenderers(Transform modelRoot)
        {
            List<Renderer> visible = new List<Renderer>();
            foreach (Renderer renderer in modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.name.StartsWith(RiflePrefix, StringComparison.Ordinal)) continue; // item model
                if (renderer.name == GlassSection) { renderer.enabled = false; continue; }
                visible.Add(renderer);
            }
            return visible.ToArray();
        }

        /// <summary>Converts the rip's Standard materials to Commando's HGStandard shader.</summary>
        private void ConvertToHopooMaterials(Transform modelRoot)
        {
            // The template loads synchronously on first use; if it fails, materials are left
            // unchanged, and the next call tries again.
            if (!hopooTemplate)
            {
                hopooTemplate = Addressables.LoadAssetAsync<Material>(TemplateMaterialKey).WaitForCompletion();
                if (!hopooTemplate)
                {
                    Logger.LogError("[Chamber] could not load " + TemplateMaterialKey + "; keeping Standard materials");
                    return;
                }
                Logger.LogInfo("[Chamber] material template " + hopooTemplate.name + " shader=" + hopooTemplate.shader.name);
            }
            foreach (Renderer renderer in modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array is assigned
                // back once the loop ends.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    if (!source) continue;
                    // Each source material is converted only once; later renderers using it get
                    // the cached result.
                    if (!hopooMaterials.TryGetValue(source, out Material target))
                    {
                        if (source.shader == hopooTemplate.shader)
                        {
                            // Already HGStandard: used as it is.
                            target = source;
                        }
                        else
                        {
                        // Copying the template keeps its shader and every property not overwritten
                        // below.
                        Material fresh = new Material(hopooTemplate);
                        fresh.name = source.name + "_HG";
                        target = fresh;
                        // HGStandard multiplies _MainTex by _Color; white keeps the albedo as it is.
                        Texture source_main = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                        Texture source_bump = source.HasProperty("_BumpMap") ? source.GetTexture("_BumpMap") : null;
                        target.SetTexture("_MainTex", source_main);
                        target.SetColor("_Color", Color.white);
                        target.SetTexture("_NormalTex", source_bump);
                        // Normal strength is 1 when the source has a bump map and 0 otherwise.
                        target.SetFloat("_NormalStrength", source_bump ? 1f : 0f);
                        // Emission is cleared first and turned back on below only when the source
                        // has an emission map.
                        target.SetTexture("_EmTex", null);
                        target.SetColor("_EmColor", Color.black);
                        target.SetFloat("_EmPower", 0f);
                        target.DisableKeyword("_EMISSION");
                        Texture source_emission = source.HasProperty("_EmissionMap") ? source.GetTexture("_EmissionMap") : null;
                        if (source_emission)
                        {
                            target.SetTexture("_EmTex", source_emission);
                            target.SetColor("_EmColor", source.GetColor("_EmissionColor"));
                            // Example: with AnchorGlow at 3, or with the config not yet bound, the
                            // power is 0.30 × 3 = 0.9.
                            target.SetFloat("_EmPower", 0.30f * (ChamberKitConfig.AnchorGlow != null ? ChamberKitConfig.AnchorGlow.Value : 3f));
                            target.EnableKeyword("_EMISSION");
                        }
                        // Limb removal off keeps every part solid.
                        target.SetFloat("_LimbRemovalOn", 0f);
                        target.DisableKeyword("LIMBREMOVAL");
                        target.SetTexture("_FresnelMask", null);
                        Logger.LogInfo("[Chamber] material " + source.name + " -> " + target.name +
                            ": albedo=" + (source_main ? source_main.name + " " + source_main.width + "x" + source_main.height : "none") +
                            ", normal=" + (source_bump ? source_bump.name : "none"));
                        }
                        // A material already on the template shader is cached as mapping to
                        // itself.
                        hopooMaterials[source] = target;
                    }
                    materials[i] = target;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Builds one info per renderer, in the same order, with the renderer's current shared
        /// material and shadows on, so it must run after material conversion.
        /// </summary>
        private static CharacterModel.RendererInfo[] CreateRendererInfos(Renderer[] renderers)
        {
            CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = renderers[i],
                    defaultMaterial = renderers[i].sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                };
            }
            return infos;
        }

        // The next frame along a limb, used to align an anchor with its segment's direction.
        private static string NextSegment(string name)
        {
            // Returns null for names with no mapped next frame, such as hands, feet and GunL; the
            // caller then keeps the Commando-derived rotation.
            switch (name)
            {
                case "UpperArmL": return "LowerArmL";
                case "UpperArmR": return "LowerArmR";
                case "LowerArmL": return "HandL";
                case "LowerArmR": return "HandR";
                case "ThighL": return "CalfL";
                case "ThighR": return "CalfR";
                case "CalfL": return "FootL";
                case "CalfR": return "FootR";
                case "GunR": return "MuzzleRight";
                default: return null;
            }
        }

        /// <summary>
        /// Example: LowerArmL gives L_Elbow. For an unknown name, Array.Find returns the default
        /// tuple, whose bone string is null.
        /// </summary>
        private static string ChildMapBone(string name)
        {
            return Array.Find(ChildMap, entry => entry.Item1 == name).Item2;
        }

        // ChildLocator name, Chamber bone, own child transform, offset in model space.
        private static readonly (string, string, bool, Vector3)[] ChildMap =
        {
            ("Root","Root",false,Vector3.zero), ("Base","Root",false,Vector3.zero), ("Pelvis","Pelvis",false,Vector3.zero),
            ("Stomach","Spine1",false,Vector3.zero), ("Chest","Spine3",false,Vector3.zero), ("Head","Head",false,Vector3.zero),
            ("HeadCenter","Head",false,Vector3.zero), ("AimOrigin","Head",false,Vector3.zero), ("UpperArmL","L_Shoulder",false,Vector3.zero),
            ("UpperArmR","R_Shoulder",false,Vector3.zero), ("LowerArmL","L_Elbow",false,Vector3.zero), ("LowerArmR","R_Elbow",false,Vector3.zero),
            ("HandL","L_Hand",false,Vector3.zero), ("HandR","R_Hand",false,Vector3.zero), ("Finger22R","R_Middle2",false,Vector3.zero),
            ("Finger42R","R_Pinky2",false,Vector3.zero), ("ThighL","L_Hip",false,Vector3.zero), ("ThighR","R_Hip",false,Vector3.zero),
            ("CalfL","L_Knee",false,Vector3.zero), ("CalfR","R_Knee",false,Vector3.zero), ("FootL","L_Foot",false,Vector3.zero), ("FootR","R_Foot",false,Vector3.zero),
            ("GunL","L_Hand",true,new Vector3(0f,-0.050f,0.080f)),
            ("GunR","ChamberHeadhunter",false,Vector3.zero),
            ("GunMeshL","L_Hand",true,new Vector3(0f,-0.050f,0.080f)),
            ("GunMeshR","R_Hand",true,new Vector3(0f,-0.050f,0.080f)),
            ("MuzzleLeft","L_Hand",true,new Vector3(0f,-0.050f,0.250f)),
            ("MuzzleRight","MuzzleHeadhunter",false,Vector3.zero),
            ("MuzzleCenter","MuzzleHeadhunter",false,Vector3.zero),
            ("ReloadFXL","L_Hand",true,Vector3.zero),
            ("ReloadFXR","R_Hand",true,Vector3.zero),
            ("MuzzleHeadhunter","MuzzleHeadhunter",false,Vector3.zero),
            ("MuzzleTrademark","L_Hand",true,new Vector3(0f,0f,0.1f)),
            ("MuzzleTourDeForce","R_Hand",true,new Vector3(0f,-0.05f,0.6f)),
            ("LeftJet","Spine2",true,new Vector3(-0.12f,0f,-0.18f)),
            ("RightJet","Spine2",true,new Vector3(0.12f,0f,-0.18f)),
        };

        /// <summary>
        /// Reflection handle to ChildLocator's non-public pair array; it is null if the field is
        /// absent, which ApplyChamberModel checks.
        /// </summary>
        private static readonly FieldInfo ChildLocatorPairsField =
            typeof(ChildLocator).GetField("transformPairs", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// For the body model, it first writes each computed anchor and its bone's model-space
        /// position to the current file. For both models, it then moves each anchor named in the
        /// user file via Place. For the body, it also records the correction matrix per name and
        /// stores every anchor's final description.
        /// </summary>
        private void ApplyAnchorFile(Transform modelRoot, List<(string, string, Transform)> made, bool body)
        {
            if (body)
            {
                var current = new ChamberAnchorFile.Data();
                foreach ((string name, string bone, Transform anchor) in made)
                {
                    current.anchors.Add(ChamberAnchorFile.Describe(name, bone, modelRoot, anchor));
                    Transform bonePoint = FindBone(modelRoot, bone);
                    // Each bone is recorded once, even when several anchors share it; for example,
                    // Head, HeadCenter and AimOrigin all map to Head.
                    if (bonePoint && !current.bones.Exists(b => b.name == bone))
                        current.bones.Add(new ChamberAnchorFile.BonePos { name = bone, pos = modelRoot.InverseTransformPoint(bonePoint.position) });
                }
                ChamberAnchorFile.WriteCurrent(current, Logger);
            }
            // A null read counts as no user anchors, so nothing is moved.
            Dictionary<string, ChamberAnchorFile.Anchor> userAnchors = ChamberAnchorFile.ReadUser(Logger) ?? new Dictionary<string, ChamberAnchorFile.Anchor>();
            int applied = 0;
            foreach ((string name, string bone, Transform anchor) in made)
            {
                if (!userAnchors.TryGetValue(name, out ChamberAnchorFile.Anchor userAnchor)) continue;
                // The computed placement is captured before Place moves the anchor.
                Matrix4x4 computed = ChamberAnchorFile.ModelMatrix(ChamberAnchorFile.Describe(name, bone, modelRoot, anchor));
                ChamberAnchorFile.Place(modelRoot, anchor, userAnchor);
                // Change is inverse(user matrix) × computed matrix; when the user entry equals the
                // computed placement, it is the identity.
                if (body) ChamberAnchorFile.Change[name] = ChamberAnchorFile.ModelMatrix(userAnchor).inverse * computed;
                applied++;
            }
            if (body)
            {
                // Refilled only for the body call, so building the lobby display leaves the body's
                // effective anchors intact.
                ChamberAnchorFile.Effective.Clear();
                foreach ((string name, string bone, Transform anchor) in made)
                    ChamberAnchorFile.Effective.Add(ChamberAnchorFile.Describe(name, bone, modelRoot, anchor));
            }
            Logger.LogInfo(string.Format("[Chamber] item anchors from the user's file: {0} of {1} ({2})", applied, made.Count, body ? "body" : "lobby"));
        }

        /// <summary>
        /// Builds the ChildLocator pairs from ChildMap. Entries that are neither own nor Muzzle get
        /// an _ItemAnchor child on the bone, oriented and scaled from Commando's frame when one is
        /// given. Own entries get a named child at a model-space offset, and the other Muzzle
        /// entries point at the bone itself. Two hurtbox entries are appended, and the array is set
        /// by reflection.
        /// </summary>
        private void ConfigureChildLocator(Transform modelRoot, Transform commandoModel = null)
        {
            // Anchors are authored against the Commando rig (its item frames are
            // the ground truth); her head is only the height reference.
            ChildLocator commandoLocator = commandoModel ? commandoModel.GetComponent<ChildLocator>() : null;
            // Example: if Commando's head is 1.5 above its root and hers is 1.35, the ratio is
            // 0.9; a height at or below 0.01 leaves the ratio at 1.
            float heightRatio = 1f;
            Transform comHead = commandoLocator ? commandoLocator.FindChild("Head") : null, comRootRef = commandoLocator ? commandoLocator.FindChild("Root") : null;
            Transform chamberHead = FindBone(modelRoot, "Head"), chamberRoot = FindBone(modelRoot, "Root");
            if (comHead && comRootRef && chamberHead && chamberRoot)
            {
                // Each height is measured along its own model's up axis, so a tilt or offset along
                // other axes does not count.
                float comHeight = Vector3.Dot(comHead.position - comRootRef.position, commandoModel.up);
                float chamHeight = Vector3.Dot(chamberHead.position - chamberRoot.position, modelRoot.up);
                if (comHeight > 0.01f && chamHeight > 0.01f) heightRatio = chamHeight / comHeight;
            }
            Logger.LogInfo($"[Chamber] item anchors: Commando frames {(commandoLocator ? "found" : "missing")}, height ratio {heightRatio:0.00}");

            Transform eyeL = FindBone(modelRoot, "L_Eyeball"), eyeR = FindBone(modelRoot, "R_Eyeball");
            // The midpoint of the eyes, pulled back 0.06 along the model's forward and scaled by
            // the height ratio; null if either eye or the head bone is missing.
            Vector3? chamberHeadCenter = (eyeL && eyeR && chamberHead)
                ? (Vector3?)((eyeL.position + eyeR.position) * 0.5f - modelRoot.forward * 0.060f * heightRatio) : null;

            ChildLocator childLocator = modelRoot.GetComponent<ChildLocator>();
            if (!childLocator) childLocator = modelRoot.gameObject.AddComponent<ChildLocator>();
            List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
            List<string> missing = new List<string>();
            List<(string, string, Transform)> made = new List<(string, string, Transform)>();
            foreach ((string name, string bone, bool own, Vector3 offset) in ChildMap)
            {
                Transform bonePoint = FindBone(modelRoot, bone);
                // A missing bone falls back to the model root and is listed in the warning at the
                // end.
                if (!bonePoint) { missing.Add(name + "->" + bone); bonePoint = modelRoot; }
                Transform t = bonePoint;
                if (!own && !name.StartsWith("Muzzle", StringComparison.Ordinal))
                {
                    // A child of the bone, so the anchor's rotation never changes the bone itself.
                    string anchorName = name + "_ItemAnchor";
                    // An anchor left on this model by an earlier call is reused rather than
                    // duplicated, and its position is reset to the bone.
                    Transform anchor = bonePoint.Find(anchorName);
                    t = anchor ? anchor : new GameObject(anchorName).transform;
                    t.SetParent(bonePoint, false);
                    t.localPosition = Vector3.zero;
                    Transform comBone = commandoLocator ? commandoLocator.FindChild(name) : null;
                    // The rotation that carries Commando's model orientation onto hers; Commando's
                    // side counts as identity when no Commando model is given.
                    Quaternion commandoToChamber = modelRoot.rotation * Quaternion.Inverse(commandoModel ? commandoModel.rotation : Quaternion.identity);
                    t.rotation = comBone ? commandoToChamber * comBone.rotation : modelRoot.rotation;
                    string segNext = comBone ? NextSegment(name) : null;
                    Transform comNext = segNext != null ? commandoLocator.FindChild(segNext) : null;
                    Transform chamNext = segNext != null ? FindBone(modelRoot, ChildMapBone(segNext)) : null;
                    if (comNext && chamNext)
                    {
                        // Turns the anchor by the rotation that carries Commando's limb direction
                        // onto hers; for UpperArmL, that is the shoulder-to-elbow direction.
                        // Vectors with a squared length under 1e-8 skip this step.
                        Vector3 fromDir = commandoToChamber * (comNext.position - comBone.position);
                        Vector3 toDir = chamNext.position - bonePoint.position;
                        if (fromDir.sqrMagnitude > 1e-8f && toDir.sqrMagnitude > 1e-8f)
                            t.rotation = Quaternion.FromToRotation(fromDir, toDir) * t.rotation;
                    }
                    Transform comHeadLand = commandoLocator ? commandoLocator.FindChild("HeadCenter") : null;
                    if (comBone && comHeadLand)
                    {
                        // Only head frames are moved here; other anchors stay at the bone's
                        // origin.
                        if (name == "Head" || name == "HeadCenter")
                        {
                            // Head frames keep Commando's offset from its head center, scaled to her height.
                            if (chamberHeadCenter.HasValue)
                                t.position = chamberHeadCenter.Value + commandoToChamber * (comBone.position - comHeadLand.position) * heightRatio;
                        }
                    }
                    // Fixed model-space shifts applied in every case: the head frames move 0.27
                    // down and 0.10 back, and the chest moves 0.12 forward.
                    if (name == "Head" || name == "HeadCenter") { t.position -= modelRoot.up * 0.27f; t.position -= modelRoot.forward * 0.10f; }
                    else if (name == "Chest") { t.position += modelRoot.forward * 0.12f; }
                    // Calf anchors are made 15 percent larger than the rest.
                    float extraScale = name == "CalfL" || name == "CalfR" ? 1.15f : 1f;
                    // Items keep Commando's size, scaled by the height ratio.
                    Vector3 comS = comBone ? comBone.lossyScale : Vector3.one, chamS = bonePoint.lossyScale;
                    // Dividing by the bone's lossy scale cancels the bone's own scale. Example:
                    // Commando scale 1, ratio 0.9 and bone lossy scale 0.01 give a local scale of
                    // 90. Without a Commando frame, comS is one.
                    t.localScale = new Vector3(
                        comS.x * heightRatio * extraScale / chamS.x,
                        comS.y * heightRatio * extraScale / chamS.y,
                        comS.z * heightRatio * extraScale / chamS.z);
                    made.Add((name, bone, t));
                }
                else if (own)
                {
                    Transform existing = bonePoint.Find(name);
                    t = existing ? existing : new GameObject(name).transform;
                    t.SetParent(bonePoint, false);
                    // TransformVector applies the model's rotation and scale to the offset.
                    // Example: GunL ends 0.05 below and 0.08 ahead of L_Hand in model axes.
                    t.position = bonePoint.position + modelRoot.TransformVector(offset);
                    t.rotation = modelRoot.rotation;
                }
                // Muzzle entries that are not own register the bone transform itself.
                pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = t });
            }
            // Only the body call passes Commando's model, so only it writes the anchor files.
            ApplyAnchorFile(modelRoot, made, commandoModel != null);
            // The hurtbox objects must already exist to be found; if none is found, FindBone
            // returns null and the entry holds no transform.
            pairs.Add(new ChildLocator.NameTransformPair { name = "MainHurtBox", transform = FindBone(modelRoot, "MainHurtBox") });
            pairs.Add(new ChildLocator.NameTransformPair { name = "HeadHurtBox", transform = FindBone(modelRoot, "HeadHurtBox") });

            ChildLocatorPairsField.SetValue(childLocator, pairs.ToArray());
            if (missing.Count > 0)
                Logger.LogWarning("[Chamber] ChildLocator bones missing (mapped to model root): " + string.Join(", ", missing));
        }

        /// <summary>
        /// Returns a transform that survives the old model's destruction. Null stays null, and a
        /// transform outside the old model is returned as is. One inside it is replaced by a
        /// same-named direct child of the body prefab at the same world position, with identity
        /// local rotation.
        /// </summary>
        private Transform KeepOutsideModel(Transform current, Transform oldModel, string name)
        {
            if (!current)
            {
                // Optional template references may be null; nothing to recreate.
                Logger.LogInfo("[Chamber] " + name + " not set on the template; keeping the vanilla fallback");
                return null;          // body camera/aim fall back to the Commando's behavior
            }
            if (!current.IsChildOf(oldModel)) { Logger.LogInfo(string.Format("[Chamber] keeping body-level {0}: {1} local={2:F2}", name, current.name, current.localPosition)); return current; }

            // Transform.Find with a plain name only looks at direct children, so an existing child
            // is reused.
            Transform anchor = bodyPrefab.transform.Find(name);
            Transform target = anchor ? anchor : new GameObject(name).transform;
            target.SetParent(bodyPrefab.transform, false);
            target.localPosition = current ? bodyPrefab.transform.InverseTransformPoint(current.position) : new Vector3(0f, 0.8f, 0f);
            target.localRotation = Quaternion.identity;
            Logger.LogInfo(string.Format("[Chamber] recreated {0} on the body at local={1:F2} ", name, target.localPosition) +
                "(was " + (current ? current.name + " inside the Commando model" : "missing") + ")");
            return target;
        }

        private static void SetupChamberHurtboxes(Transform modelRoot, HealthComponent healthComponent)
        {
            // The torso box goes on Spine3, else Spine2, else the model root; the head box goes on
            // Head, else the model root.
            Transform torso = FindBone(modelRoot, "Spine3") ?? FindBone(modelRoot, "Spine2") ?? modelRoot;
            Transform head = FindBone(modelRoot, "Head") ?? modelRoot;

            HurtBox mainHurtBox = CreateHurtBox(modelRoot, "MainHurtBox", torso, healthComponent, 0.19f);
            HurtBox headHurtBox = CreateHurtBox(modelRoot, "HeadHurtBox", head, healthComponent, 0.115f);
            HurtBoxGroup group = modelRoot.GetComponent<HurtBoxGroup>();
            if (!group) group = modelRoot.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new HurtBox[] { mainHurtBox, headHurtBox };
            group.mainHurtBox = mainHurtBox;
            // Both boxes are bullseyes; the torso box is the main one, and each box's index
            // matches its position in the array.
            group.bullseyeCount = 2;
            for (short i = 0; i < group.hurtBoxes.Length; i++)
            {
                group.hurtBoxes[i].hurtBoxGroup = group;
                group.hurtBoxes[i].indexInGroup = i;
            }
        }

        /// <summary>
        /// First destroys any direct child of the model root with this name. Then it adds, at the
        /// bone's origin, a trigger sphere of the given radius with a normal-damage bullseye
        /// HurtBox on the entityPrecise layer.
        /// </summary>
        private static HurtBox CreateHurtBox(Transform modelRoot, string objectName, Transform bone, HealthComponent healthComponent, float radius)
        {
            Transform existing = modelRoot.Find(objectName);
            if (existing) UnityEngine.Object.DestroyImmediate(existing.gameObject);

            GameObject boxObject = new GameObject(objectName);
            boxObject.transform.SetParent(bone, false);
            boxObject.transform.localPosition = Vector3.zero;
            SphereCollider collider = boxObject.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = radius;
            HurtBox hurtBox = boxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            boxObject.layer = LayerIndex.entityPrecise.intVal;
            return hurtBox;
        }

        /// <summary>
        /// Depth-first search by exact name: the root is checked first, then the children in order,
        /// and the first match wins. Inactive children are included; returns null when nothing
        /// matches or the root is null.
        /// </summary>
        private static Transform FindBone(Transform root, string boneName)
        {
            if (!root) return null;
            if (root.name == boneName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindBone(root.GetChild(i), boneName);
                if (found) return found;
            }
            return null;
        }

        /// <summary>
        /// Logs player or Chamber bodies. For Chamber bodies, it starts a delayed model log, adds
        /// the Rendezvous charge handler to stat recalculation, and marks all stats dirty so the
        /// handler applies on the next recalculation.
        /// </summary>
        private void OnBodyStartGlobal(CharacterBody body)
        {
            if (!body) return;
            if (body.isPlayerControlled || body.baseNameToken == BodyToken)
                Logger.LogInfo(string.Format("[Chamber] live body started: name={0}, token={1}, player={2}", body.name, body.baseNameToken, body.isPlayerControlled));
            if (body.baseNameToken == BodyToken)
            {
                StartCoroutine(LogLiveModel(body));
                body.onRecalculateStats += ChamberKitSkills.ApplyRendezvousCharges;
                body.MarkAllStatsDirty();
            }
        }

        /// <summary>
        /// Waits half a second, then logs the live model's state, stopping if the body was
        /// destroyed meanwhile. A renderer counts as enabled only if it is both enabled and active
        /// in the hierarchy, and bounds come from the first renderer.
        /// </summary>
        private IEnumerator LogLiveModel(CharacterBody body)
        {
            yield return new WaitForSeconds(0.5f);
            if (!body) yield break;
            ModelLocator locator = body.GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            CharacterModel characterModel = model ? model.GetComponent<CharacterModel>() : null;
            Renderer[] renderers = model ? model.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
            int enabledRenderers = 0;
            foreach (Renderer renderer in renderers)
                if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy) enabledRenderers++;
            Animator animator = model ? model.GetComponent<Animator>() : null;
            Logger.LogInfo(string.Format("[Chamber] live model: body={0}, model={1}, ", body.name, (bool)model) +
                string.Format("characterModel={0}, renderers={1}, enabled={2}, ", (bool)characterModel, renderers.Length, enabledRenderers) +
                "avatar=" + (animator && animator.avatar ? animator.avatar.name : "none") +
                ", bounds=" + (renderers.Length > 0 ? renderers[0].bounds.size.ToString() : "none"));
        }
    }
}
