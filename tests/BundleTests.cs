/*
 * Checks the model that ChamberContentProvider loads from the test bundle, as seen through log
 * lines, static registries and the live body that the shared World fixture runs. The tests cover
 * the fixture's own load, the swapped body and lobby display, and the anchor and item-rule files.
 * Load builds a separate provider on a bundle file of its own and drains its loading enumerator
 * synchronously, which lets the failure paths run in isolation. Tests that change shared state put
 * it back: the Anchors folder is moved back, the lobby controller is restored and the display is
 * destroyed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ChamberMod.Skills;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace ChamberMod.Tests
{
    // The model from the test bundle (BundleFiles.cs): provider, model swap, item anchors and
    // displays, lobby display, animation on the live model.
    [Collection("world")]
    public sealed class BundleTests
    {
        /// <summary>
        /// A log source of its own, handed to the anchor-file calls and to each provider that Load
        /// builds.
        /// </summary>
        private static readonly ManualLogSource Log = new ManualLogSource("BundleTests");
        private static readonly string Anchors = Path.Combine(World.Plugins, "Anchors");
        private readonly World world;
        public BundleTests(World world) { this.world = world; }

        /// <summary>
        /// Searches inactive children too. First throws when no transform has the name, which fails
        /// the test.
        /// </summary>
        private static Transform Find(Component root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// The tolerance is 1e-3 in distance. Vector4 columns passed in convert to Vector3, so only
        /// their x, y and z are compared.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

        /// <summary>
        /// Looks only at what the fixture's own load logged and registered; nothing is loaded here.
        /// </summary>
        [Fact]
        public void ProviderLoadsTheBundle()
        {
            // skinnedRenderers=4 is Bundle's default skinned count.
            Assert.True(world.Logged("Unity AssetBundle loaded: prefab=ChamberModel, avatar=ChamberAvatar, controller=ChamberController, skinnedRenderers=4", "Info"));
            Assert.True(world.Logged("replaced Commando visuals"));
            Assert.Equal("ChamberLobby", ChamberContentProvider.LobbyController.name);
            Assert.Equal("Vfx_Deadeye_Rifle_ADS_CS_Parts", ChamberContentProvider.Vfx["Vfx_Deadeye_Rifle_ADS_CS_Parts"].name);
            // Each registered kit must have been logged and must have a source material; Unity's
            // Object converts to false when null.
            foreach (string kit in ChamberContentProvider.KitPrefabs)
                Assert.True(world.Logged("kit prefab registered: " + kit) && ChamberKitAssets.SourceMaterial(kit));
            // trap and anchor take the Hopoo materials, the other kit prefabs keep theirs
            Assert.Equal("matGun_HG", ChamberKitAssets.SourceMaterial("ChamberTrap").name);
            Assert.Equal("matGun", ChamberKitAssets.SourceMaterial("ChamberRangeRing").name);
        }

        [Fact]
        public void ModelIsSwappedOnTheBodyAndAnimatesInTheRun()
        {
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("Chamber");
            GameObject body = survivor.bodyPrefab;
            Transform model = body.GetComponent<ModelLocator>().modelTransform;
            Assert.Equal("ChamberModel", model.name);
            Assert.Null(body.transform.Find("ModelBase/mdlCommando"));
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            Assert.Same(body.GetComponent<CharacterBody>(), characterModel.body);
            Assert.Equal("idrsChamber", characterModel.itemDisplayRuleSet.name);
            // Skinned renderer .001 is missing from this list, and its renderer is disabled below.
            // So is the rifle, whose object is inactive below.
            Assert.Equal(new[] { "ChamberHeadhunter", "ChamberLobbyCard", "TP_Deadeye_S0_Skelmesh.000", "TP_Deadeye_S0_Skelmesh.002", "TP_Deadeye_S0_Skelmesh.003" },
                characterModel.baseRendererInfos.Select(i => i.renderer.name));
            Assert.All(characterModel.baseRendererInfos, i => Assert.Equal("HGStandard", i.defaultMaterial.shader.name));
            Assert.False(Find(model, "TP_Deadeye_S0_Skelmesh.001").GetComponent<Renderer>().enabled);
            Assert.False(Find(model, "ChamberTourDeForce").gameObject.activeSelf);
            HurtBoxGroup hurtBoxes = model.GetComponent<HurtBoxGroup>();
            // The hurt boxes are children of Spine3 and Head, in that order.
            Assert.Equal(new[] { "Spine3", "Head" }, hurtBoxes.hurtBoxes.Select(h => h.transform.parent.name));
            Assert.All(hurtBoxes.hurtBoxes, h => Assert.Same(body.GetComponent<HealthComponent>(), h.healthComponent));
            ChildLocator locator = model.GetComponent<ChildLocator>();
            Assert.Equal("R_Hand", locator.FindChild("HandR").parent.name);
            Assert.Equal("MuzzleHeadhunter", locator.FindChild("MuzzleRight").name);
            Assert.Same(hurtBoxes.mainHurtBox.transform, locator.FindChild("MainHurtBox"));
            Assert.Same(model.gameObject, model.GetComponent<ModelSkinController>().skins.Single().rootObject);
            Assert.Equal(11, model.GetComponent<RagdollController>().bones.Length);
            Assert.Equal("footstep", model.GetComponent<FootstepHandler>().baseFootstepString);
            Assert.True(model.GetComponent<ChamberModelProbe>());
            Assert.Same(model.GetComponent<Animator>(), body.GetComponent<CharacterDirection>().modelAnimator);
            Assert.Same(body.transform, body.GetComponent<CharacterBody>().aimOriginTransform.parent);
            Assert.Same(body.transform, body.GetComponent<CameraTargetParams>().cameraPivotTransform.parent);
            GameObject display = survivor.displayPrefab;
            // On the lobby display, the rifle that the body model hides is active.
            Assert.True(display.GetComponent<ChamberLobbyFx>() && Find(display.transform, "ChamberTourDeForce").gameObject.activeSelf);
            Assert.Same(ChamberContentProvider.LobbyController, display.GetComponent<Animator>().runtimeAnimatorController);

            // job 21: the live model aims its spine at the aim ray, its ragdoll is jointed and
            // disables the live driver, and its probe reports
            Transform live = world.Body.modelLocator.modelTransform;
            Animator animator = live.GetComponent<Animator>();
            // Forward is turned 30° about the model's up and -20° about its right. The driver
            // should then read about 30 yaw and 20 pitch, with the ±1 range absorbing any residue
            // after 70 frames.
            world.Body.inputBank.aimDirection = Quaternion.AngleAxis(30f, live.up) * Quaternion.AngleAxis(-20f, live.right) * live.forward;
            EngineLoop.RunFrames(70);
            Assert.InRange(animator.GetFloat("aimYaw"), 29f, 31f);
            Assert.InRange(animator.GetFloat("aimPitch"), 19f, 21f);
            // Going ragdoll disables just one component, the animation driver.
            Assert.Same(live.GetComponent<ChamberAnimationDriver>(), live.GetComponent<RagdollController>().componentsToDisableOnRagdoll.Single());
            // Each joint connects a bone's body to its parent bone's body, as here from L_Elbow to
            // L_Shoulder.
            Assert.Same(Find(live, "L_Shoulder").GetComponent<Rigidbody>(), Find(live, "L_Elbow").GetComponent<CharacterJoint>().connectedBody);
            Assert.All(live.GetComponent<CharacterModel>().baseRendererInfos, i => Assert.True(i.renderer.transform.IsChildOf(live)));
            Assert.True(world.Logged("probe body t+1s: object=ChamberModel active=True"));
        }

        [Fact]
        public void AnchorFilesMoveAnchorsAndItemDisplaysFollow()
        {
            // current holds the computed anchors, and ReadUser reads the user's file separately.
            // Chest is taken from each for comparison.
            var current = JsonUtility.FromJson<ChamberAnchorFile.Data>(File.ReadAllText(Path.Combine(Anchors, "ChamberAnchors.current.json")));
            ChamberAnchorFile.Anchor computed = current.anchors.Single(a => a.name == "Chest");
            ChamberAnchorFile.Anchor user = ChamberAnchorFile.ReadUser(Log)["Chest"];
            Assert.Equal(23, current.anchors.Count);
            // Only Chest survives the reader out of the user's four entries, so 1 of the 23
            // anchors comes from the file.
            Assert.True(world.Logged("item anchors from the user's file: 1 of 23 (body)"));
            Transform live = world.Body.modelLocator.modelTransform;
            Near(user.pos, live.InverseTransformPoint(live.GetComponent<ChildLocator>().FindChild("Chest").position));
            // The user's Chest is more than 5 cm from the computed one, so the check on the live
            // anchor above proves it was moved.
            Assert.True(Vector3.Distance(computed.pos, user.pos) > 0.05f);

            // the export is applied to the rule set; a rule on the moved Chest keeps its place in the computed frame
            var rules = ChamberItemDisplays.Rules.keyAssetRuleGroups.ToDictionary(g => g.keyAsset.name, g => g.displayRuleGroup.rules[0]);
            Near(new Vector3(0.06f, 0.12f, 0.08f), rules["Syringe"].localPos);
            ItemDisplayRule missile = rules["CommandMissile"];
            // Both sides give the missile's transform in model space. expected takes its placement
            // in the computed Chest frame, and actual takes the rule's placement in the user's
            // frame. Equal columns mean the rule was rewritten to keep the same place.
            Matrix4x4 expected = ChamberAnchorFile.ModelMatrix(computed) * Matrix4x4.TRS(new Vector3(0f, 0.22f, -0.24f), Quaternion.Euler(0f, 180f, 0f), Vector3.one * 0.28f);
            Matrix4x4 actual = ChamberAnchorFile.ModelMatrix(user) * Matrix4x4.TRS(missile.localPos, Quaternion.Euler(missile.localAngles), missile.localScale);
            for (int i = 0; i < 4; i++) Near(expected.GetColumn(i), actual.GetColumn(i));

            var items = JsonUtility.FromJson<ChamberAnchorFile.ItemData>(File.ReadAllText(Path.Combine(Anchors, "ChamberItemRules.json")));
            // placed is false for Bear, which still gets an entry with its name token.
            Assert.Equal(new[] { "Syringe:True", "Hoof:True", "Bear:False", "CommandMissile:True" }, items.items.Select(i => i.item + ":" + i.placed));
            Assert.Equal("ITEM_BEAR_NAME", items.items[2].name);
            Near(new Vector3(0f, 0.3f, -0.2f), items.items[3].origPos);
            Near(user.pos, items.anchors.Single(a => a.name == "Chest").pos);
        }

        [Fact]
        public void AnchorFileRules()
        {
            // entries without a name, a direction or a scale are dropped
            Assert.Equal(new[] { "Chest" }, ChamberAnchorFile.ReadUser(Log).Keys);
            // without the Anchors folder nothing is read or written
            Directory.Move(Anchors, Anchors + ".off");
            try
            {
                Assert.Null(ChamberAnchorFile.ReadUser(Log));
                ChamberAnchorFile.WriteCurrent(new ChamberAnchorFile.Data(), Log);
                ChamberAnchorFile.WriteItems(new ChamberAnchorFile.ItemData(), Log);
                Assert.False(Directory.Exists(Anchors));
            }
            finally { Directory.Move(Anchors + ".off", Anchors); }
            // Convert: a placement rewritten by a change of frame
            Vector3 pos = Vector3.right, angles = Vector3.zero, scale = Vector3.one * 0.5f;
            // Frame: move up 1, turn 90° about y, scale 2. Unity's Euler(0,90,0) turns right
            // (1,0,0) into (0,0,-1). Doubled that is (0,0,-2), and plus up it becomes (0,1,-2).
            // Forward turns to right, and a scale of 0.5 times 2 gives 1.
            ChamberAnchorFile.Convert(Matrix4x4.TRS(Vector3.up, Quaternion.Euler(0f, 90f, 0f), Vector3.one * 2f), ref pos, ref angles, ref scale);
            Near(new Vector3(0f, 1f, -2f), pos);
            Near(Vector3.right, Quaternion.Euler(angles) * Vector3.forward);
            Near(Vector3.one, scale);
        }

        [Fact]
        public void LobbyDisplayPlaysTheMontage()
        {
            int before;
            // The count, read under the list's lock, marks where this test's log lines begin.
            lock (world.Lines) before = world.Lines.Count;
            GameObject display = GameHost.PickSurvivor("Chamber");
            try
            {
                EngineLoop.RunFrames(100);
                // StartsWith leaves room for a suffix on the spawned effect's name.
                Assert.StartsWith("Vfx_Deadeye_Rifle_ADS_CS_Parts", Find(display.transform, "VfxFrameRifle").GetChild(0).name);
                // The pistol stays in the hierarchy but is not drawn.
                Assert.True(Find(display.transform, "ChamberHeadhunter").GetComponent<Renderer>().forceRenderingOff);
                Assert.False(Find(display.transform, "ChamberLobbyCard").gameObject.activeSelf);
                // Skip(before) limits the search to lines logged since this test began.
                lock (world.Lines) Assert.Contains(world.Lines.Skip(before), l => l.Contains("lobby shot from RifleMuzzleTip"));

                // the card's rings sweep once a montage; a restarted montage keeps one pair
                int Rings() => display.GetComponentsInChildren<Transform>(true).Count(t => t.name == "ChamberCardRingA");
                EngineLoop.RunFrames(420);
                Assert.Equal(1, Rings());
                // Restarting LobbyShot1 from time 0 on layer 0 must not leave a second ring pair
                // once the montage plays again.
                display.GetComponentInChildren<ChamberLobbyFx>().GetComponent<Animator>().Play("LobbyShot1", 0, 0f);
                EngineLoop.RunFrames(520);
                Assert.Equal(1, Rings());
            }
            finally { Object.Destroy(display); }
        }

        // The provider as the game runs it, on a bundle file of its own; returns the progress reported.
        private static float Load(string file, string json, List<string> attached, System.Action<GameObject> onModel = null)
        {
            // Each bundle file lives under bundles, apart from the fixture's own bundle.
            string path = Path.Combine(World.Plugins, "bundles", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A null json writes no file, which is how the missing case is made.
            if (json != null) File.WriteAllText(path, json);
            // Both callbacks record into attached: the model's name, or the kit's name. A path
            // that never calls them leaves attached empty.
            var provider = new ChamberContentProvider(Log, path, onModel ?? (m => attached.Add(m.name)), (name, kit) => attached.Add(name));
            var args = new LoadStaticContentAsyncArgs();
            // The loop only advances the enumerator until it ends.
            for (var stage = provider.LoadStaticContentAsync(args); stage.MoveNext();) { }
            // Each failure path still ends with a progress of 1.
            return args.progress;
        }

        [Fact]
        public void ProviderFailurePaths()
        {
            var attached = new List<string>();
            // LobbyController is static and is replaced by a successful load, so it is saved here
            // and restored at the end.
            RuntimeAnimatorController lobby = ChamberContentProvider.LobbyController;
            Assert.Equal(1f, Load("missing", null, attached));
            Assert.True(world.Logged("Unity AssetBundle missing: " + Path.Combine(World.Plugins, "bundles", "missing"), "Error"));
            Assert.Equal(1f, Load("unreadable", "not a bundle", attached));
            Assert.True(world.Logged("Unity could not open the AssetBundle", "Error"));
            // With 3 skinned renderers, validation fails and neither callback is called.
            Assert.Equal(1f, Load("three", World.Bundle(skinned: 3), attached));
            Assert.True(world.Logged("prefab validation failed: model=True, animator=True, avatar=ChamberAvatar, controller=ChamberController, skinnedRenderers=3", "Error"));
            Assert.Empty(attached);
            Assert.Same(lobby, ChamberContentProvider.LobbyController);

            // the plugin's model swap refuses an avatar that is not valid, and names it
            var swap = (System.Action<GameObject>)System.Delegate.CreateDelegate(typeof(System.Action<GameObject>),
                Object.FindObjectsOfType<ChamberPlugin>().Single(), "ApplyChamberModel");
            // The plugin's swap stands in for the recording model callback, so attached shows
            // whether the kit callback ran.
            Assert.Equal(1f, Load("badavatar", World.Bundle(validAvatar: false), attached, swap));
            Assert.True(world.Logged("Chamber prefab validation failed (animator=True, avatar=ChamberAvatar, controller=ChamberController, skinnedRenderers=4)", "Error"));
            Assert.Empty(attached);

            Assert.Equal(1f, Load("fourkits", World.Bundle(kits: 4), attached));
            // The model comes first, then the four kits in bundle order. The missing fifth kit is
            // only warned about.
            Assert.Equal(new[] { "ChamberModel", "ChamberTrap", "ChamberAnchor", "ChamberAnchorMarker", "ChamberRangeRing" }, attached);
            Assert.True(world.Logged("kit prefab ChamberSlowFieldVisual not in the bundle", "Warning"));
            ChamberContentProvider.LobbyController = lobby;
        }
    }
}
