/*
 * Checks what the player sees of the Chamber kit. The partial World writes the PNG files the mod
 * loads: six flat 8×8 icons with a white centre pixel, a scope overlay and a tracer strip. The
 * tests read HUD skill icons, immediate-mode GUI draws recorded in GUI.drawn, hint objects, and
 * the objects that kit events spawn and later destroy. Made compares the objects of a type before
 * and after an action to isolate what it created. KitArt registers small art objects for the ring,
 * field and trap when none are registered, so the effects have a material and a rotator to use.
 * Each test drives the shared body by pressing inputs, raising kit events and running a counted
 * number of frames.
 */
using System;
using System.IO;
using System.Linq;
using ChamberMod.Skills;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ChamberMod.Tests
{
    public sealed partial class World
    {
        // Icons: a flat colour with a white centre pixel; the scope overlay; the tracer, its red rising along x.
        static partial void WriteImageFiles(string folder)
        {
            // Each icon's centre pixel (4, 4) is white; Centre reads index 4*8+4 = 36, the same
            // pixel in an 8-wide texture.
            foreach (var icon in ScreenTests.Icons)
                Png(Path.Combine(folder, "Icons", "Chamber" + icon.Key + ".png"), 8, 8, (x, y) => x == 4 && y == 4 ? ScreenTests.White : icon.Value);
            // Only the first 8 columns are opaque, so the overlay's pixel 0 has alpha 255, which
            // the overlay check relies on.
            Png(Path.Combine(folder, "Scope", "ChamberScope.png"), 64, 36, (x, y) => new Color32(0, 0, 0, (byte)(x < 8 ? 255 : 0)));
            // Red runs 0, 16, 32 … 240 across the 16 columns; the tracer test expects these values
            // back as the alpha of its texture.
            Png(Path.Combine(folder, "Fx", "ChamberTdfTracer.png"), 16, 4, (x, y) => new Color32((byte)(x * 16), 0, 0, 255));
        }

        static void Png(string path, int width, int height, Func<int, int, Color32> pixel)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Index i maps to column i % width and row i / width, counting rows from the bottom,
            // as Unity lays out pixel arrays.
            texture.SetPixels32(Enumerable.Range(0, width * height).Select(i => pixel(i % width, i / width)).ToArray());
            texture.Apply();
            // The Icons, Scope and Fx subfolders may not exist yet, so each is created before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, texture.EncodeToPNG());
        }
    }

    [Collection("world")]
    public sealed class ScreenTests
    {
        public static readonly Color32 White = new Color32(255, 255, 255, 255);
        /// <summary>
        /// The icon checks compare Values in this insertion order with the primary, secondary,
        /// utility, special, passive and portrait textures.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, Color32> Icons = new System.Collections.Generic.Dictionary<string, Color32>
        {
            ["Headhunter"] = new Color32(200, 40, 40, 255), ["Trademark"] = new Color32(40, 200, 40, 255),
            ["Rendezvous"] = new Color32(20, 30, 60, 255), ["TourDeForce"] = new Color32(40, 40, 200, 255),
            ["Passive"] = new Color32(200, 200, 40, 255), ["Portrait"] = new Color32(40, 200, 200, 255),
        };

        private readonly World world;
        public ScreenTests(World world) { this.world = world; }

        CharacterBody Body => world.Body;
        InputBankTest Input => Body.inputBank;
        /// <summary>
        /// Single throws unless exactly one HUD icon is bound to the slot.
        /// </summary>
        static SkillIcon HudIcon(GenericSkill slot) => Object.FindObjectsOfType<SkillIcon>().Single(i => i.targetSkill == slot);
        static Color32 Corner(Texture texture) => ((Texture2D)texture).GetPixels32()[0];
        /// <summary>
        /// Index 36 is the white pixel only for the 8×8 icons written above.
        /// </summary>
        static Color32 Centre(Texture texture) => ((Texture2D)texture).GetPixels32()[4 * 8 + 4];
        /// <summary>
        /// Returns the objects of T that exist after the action but not before it.
        /// </summary>
        static T[] Made<T>(Action act) where T : Object
        {
            var before = Object.FindObjectsOfType<T>();
            act();
            return Object.FindObjectsOfType<T>().Except(before).ToArray();
        }

        // The kit art that a bundle would register, where none is: effects copy the range ring's material, the field
        // art lends the ground disc its texture, and the trap art turns its rotator.
        static void KitArt()
        {
            // Each piece is registered only when missing, so several tests can call this and the
            // art is registered once.
            if (!ChamberKitAssets.SourceMaterial("ChamberRangeRing"))
                ChamberKitAssets.Register("ChamberRangeRing", Art("RingArt", null));
            // The field art gets a real 4×4 texture, so the field material has a texture to lend
            // the ground disc.
            if (!ChamberFieldFx.FieldTexture(ChamberKitAssets.SourceMaterial(ChamberKitAssets.FieldPrefab)))
                ChamberKitAssets.Register(ChamberKitAssets.FieldPrefab, Art("FieldArt", new Texture2D(4, 4, TextureFormat.RGBA32, false)));
            if (ChamberKitAssets.SourceMaterial("ChamberTrap")) return;
            GameObject trap = Art("TrapArt", null);
            // The child's name matches the "TrapRotator" that the trap test looks up.
            new GameObject("TrapRotator").transform.SetParent(trap.transform, false);
            ChamberKitAssets.Register("ChamberTrap", trap);
        }

        /// <summary>
        /// A GameObject with a MeshRenderer whose new Standard-shader material carries the given
        /// texture, which may be null.
        /// </summary>
        static GameObject Art(string name, Texture texture)
        {
            var art = new GameObject(name);
            art.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = texture };
            return art;
        }

        [Fact]
        public void SkillIconsAndPortraitComeFromTheUsersPngs()
        {
            SkillLocator skills = Body.skillLocator;
            var icons = new[] { skills.primary, skills.secondary, skills.utility, skills.special }
                .Select(s => s.skillFamily.variants[0].skillDef.icon.texture).Append(skills.passiveSkill.icon.texture).Append(Body.portraitIcon);
            // Pixel 0 of each texture must be its PNG's flat colour, so every icon came from the
            // user's files.
            Assert.Equal(Icons.Values, icons.Select(Corner));
            Assert.All(icons, t => Assert.Equal(White, Centre(t)));
            Assert.Equal(FilterMode.Bilinear, Body.portraitIcon.filterMode);
        }

        [Fact]
        public void HeldAnchorTintsTheUtilityIconAndHoldingDrawsTheRecallBar()
        {
            // Any anchor left by an earlier test is cleared without a teleport, and the skill is
            // reset, so the press below places a fresh anchor.
            Body.GetComponent<ChamberRendezvousKit>()?.ClearWithoutTeleport();
            Body.skillLocator.utility.Reset();
            EngineLoop.RunFrames(30);
            // The anchor is aimed 6 m along x and z from the feet.
            ChamberExample.Program.Aim(Input, Body.footPosition + new Vector3(6f, 0f, 6f));
            ChamberExample.Program.Press(ref Input.skill3, Input, 10);
            EngineLoop.RunFrames(40);
            Sprite active = HudIcon(Body.skillLocator.utility).iconImage.sprite;
            // While the anchor is held, the utility icon is a tinted copy: the corner takes the
            // warm colour while the centre pixel stays white.
            Assert.Equal(new Color32(255, 212, 112, 255), Corner(active.texture));
            Assert.Equal(White, Centre(active.texture));

            // held: after 0.4 s the bar fills below the screen centre over 1.1 s, then the anchor is recalled
            Vector3 stand = Body.footPosition;
            Input.skill3.PushState(true);
            // Five samples 18 frames apart. Each finds this frame's 128×16 draws, or returns -1
            // when none are drawn; the first draw is the background and the second the fill.
            var fills = Enumerable.Range(0, 5).Select(_ =>
            {
                EngineLoop.RunFrames(18);
                var bar = GUI.drawn.Where(r => r.frame == Time.frameCount && r.image.width == 128 && r.image.height == 16).ToArray();
                if (bar.Length == 0) return -1f;
                Assert.Equal(2, bar.Length);
                // The background is black at 60% opacity, centred on x to two decimals and below
                // the screen's middle.
                Assert.Equal(new Color(0f, 0f, 0f, 0.6f), bar[0].color);
                Assert.Equal(Screen.width / 2f, bar[0].position.x + bar[0].position.width / 2f, 2);
                Assert.True(bar[0].position.y > Screen.height / 2f);
                // The fill's width is its texCoords width times the background width, so
                // texCoords.width is the fraction filled.
                Assert.Equal(bar[1].texCoords.width * bar[0].position.width, bar[1].position.width, 2);
                return bar[1].texCoords.width;
            }).ToArray();
            // The first sample is before the hold delay, so no bar is drawn; the next three must
            // rise and stay below 1.
            Assert.Equal(-1f, fills[0]);
            Assert.True(fills[1] > 0f && fills[1] < fills[2] && fills[2] < fills[3] && fills[3] < 1f, string.Join(" ", fills));
            EngineLoop.RunFrames(20);
            Input.skill3.PushState(false);
            EngineLoop.RunFrames(5);
            // The release ends the recall: the anchor is gone and the feet have not moved.
            Assert.False(Body.GetComponent<ChamberRendezvousKit>().Logic.HasAnchor);
            Assert.Equal(stand, Body.footPosition); // recalled, no teleport
            Assert.DoesNotContain(GUI.drawn, r => r.frame == Time.frameCount && r.image.width == 128);
            // With no anchor, the icon shows its plain Rendezvous colour again.
            Assert.Equal(Icons["Rendezvous"], Corner(HudIcon(Body.skillLocator.utility).iconImage.sprite.texture));
        }

        [Fact]
        public void HintShowsOverTheIconAtMostThreeTimesARun()
        {
            // Counts log lines that record a recall hint being shown.
            int Shown() => world.Lines.Count(l => l.Contains("hint 'recall'"));
            Transform icon = HudIcon(Body.skillLocator.utility).transform;
            EngineLoop.RunFrames(200); // a hint left by an earlier test goes first
            for (int i = 0; i < 4; i++)
            {
                int before = Shown();
                ChamberKitEvents.RaiseAnchorPlaced(Body, Body.footPosition);
                var hint = icon.Find("ChamberHint");
                // The hint object is shown exactly when a new hint line was logged: three loops
                // show it and the fourth does not.
                Assert.Equal(Shown() > before, hint && hint.gameObject.activeSelf);
                // The shown text must be the current language's recall hint.
                if (Shown() > before) Assert.Equal(Language.GetString("CHAMBER_HINT_RECALL"), hint.GetComponent<HGTextMeshProUGUI>().text);
                EngineLoop.RunFrames(200); // the hint fades and goes after 3 s
                Assert.False(icon.Find("ChamberHint"));
            }
            Assert.Equal(3, Shown());
            Assert.True(world.Logged("hint 'recall' 3/3 this run"));
        }

        [Fact]
        public void ScopeOverlayIsDrawnOnlyWhileScopedAndTheIdleBarRunsDown()
        {
            var kit = Body.GetComponent<ChamberTdfKit>();
            // Waits up to 40 × 30 frames for an equipped rifle to holster itself before resetting
            // the special.
            for (int i = 0; i < 40 && kit && kit.Logic.Equipped; i++) EngineLoop.RunFrames(30);
            Body.skillLocator.special.Reset();
            // True when this frame drew the 64×36 scope image over the whole screen and its pixel
            // 0 is opaque.
            bool Overlay() => GUI.drawn.Any(r => r.frame == Time.frameCount && r.image.width == 64 && r.image.height == 36
                && r.position.Equals(new Rect(0f, 0f, Screen.width, Screen.height)) && Corner(r.image).a == 255);
            Transform bar = HudIcon(Body.skillLocator.special).transform.Find("ChamberTdfIdleBar");
            // The fill's right anchor gives the fraction of idle time left.
            float Idle() => ((RectTransform)bar.Find("Fill")).anchorMax.x;

            var overlays = Enumerable.Range(0, 4).Select(_ =>
            {
                ChamberExample.Program.Press(ref Input.skill4, Input, 10); // equip, scope in, out, in
                // The bar may only exist after the first equip, so it is looked up again until
                // found.
                bar = bar ? bar : HudIcon(Body.skillLocator.special).transform.Find("ChamberTdfIdleBar");
                return Overlay();
            }).ToArray();
            Assert.Equal(new[] { false, true, false, true }, overlays);
            kit = Body.GetComponent<ChamberTdfKit>();
            Assert.True(bar.gameObject.activeSelf);
            // The bar must match the time left over the idle-holster span, to three decimals.
            Assert.Equal(kit.Logic.IdleLeft / ChamberKit.TdfIdleHolster, Idle(), 3);
            float early = Idle();
            EngineLoop.RunFrames(300);
            // 300 frames are expected to take half the span off the bar.
            Assert.Equal(early - 0.5f, Idle(), 1);

            // Running on past the rest of the span holsters the rifle, which removes both the
            // overlay and the bar.
            EngineLoop.RunFrames(320); // idle holster
            Assert.False(kit.Logic.Equipped);
            Assert.False(Overlay());
            Assert.False(bar.gameObject.activeSelf);
            Body.skillLocator.special.Reset();
        }

        [Fact]
        public void TracerIsMadeFromTheFxPngOnTheRangeRingMaterial()
        {
            KitArt();
            Vector3 from = Body.corePosition, to = from + Vector3.forward * 15f;
            // Exactly one tracer object must come from a single raise.
            var tracer = Assert.Single(Made<ChamberTdfTracer>(() => ChamberKitEvents.RaiseTracer(Body, from, to)));
            var lines = tracer.GetComponentsInChildren<LineRenderer>();
            Assert.Equal(2, lines.Length);
            // Both line renderers run from the start point to the end point.
            Assert.All(lines, l => Assert.Equal(new[] { from, to }, new[] { l.GetPosition(0), l.GetPosition(1) }));
            Material wave = lines[0].sharedMaterial;
            Assert.Equal(2f, wave.mainTextureScale.x, 3); // 15 m at one tile per 7.5 m
            // The first texels' alpha must equal the PNG's red values, so the texture was built
            // from the Fx file.
            Assert.Equal(new[] { 0, 16, 32, 240 }, new[] { 0, 1, 2, 15 }.Select(x => (int)((Texture2D)wave.mainTexture).GetPixels32()[x].a));
            Assert.True(world.Logged("Tour De Force tracer 16x4"));
            EngineLoop.RunFrames(75);
            // The tracer destroys itself within 75 frames.
            Assert.False(tracer);
        }

        [Fact]
        public void AnchorStandsInItsRangeWallAndARemoteAnchorIsShownUntilCleared()
        {
            KitArt();
            var kit = Body.GetComponent<ChamberRendezvousKit>() ?? Body.gameObject.AddComponent<ChamberRendezvousKit>();
            // Among the mesh filters made by placing the anchor, the one named ChamberRangeWall is
            // the range wall, centred on the feet.
            MeshFilter wall = Made<MeshFilter>(() => kit.PlaceAnchor(Body.footPosition)).Single(f => f.name == "ChamberRangeWall");
            Assert.Equal(Body.footPosition, wall.transform.position);
            Assert.Equal(121.5f, wall.sharedMesh.bounds.extents.x, 2);
            // Clearing takes the wall down by the next frame.
            kit.Clear();
            EngineLoop.RunFrames(1);
            Assert.False(wall);

            CharacterBody remote = GameHost.SpawnMonster("Lemurian", new Vector3(-120f, 0f, 120f));
            Vector3 at = remote.footPosition + Vector3.forward * 5f;
            // seen from a client, where the server owns the body
            UnityEngine.Networking.NetworkServer.active = false;
            try
            {
                // Root transforms made at exactly the anchor point are its views; the remote
                // anchor must produce two.
                Transform[] views = Made<Transform>(() => ChamberKitEvents.RaiseAnchorPlaced(remote, at))
                    .Where(t => !t.parent && t.position == at).ToArray();
                Assert.Equal(2, views.Length);
                ChamberKitEvents.RaiseAnchorCleared(remote);
                EngineLoop.RunFrames(1);
                // Clearing the remote anchor removes both views.
                Assert.All(views, v => Assert.False(v));
            }
            finally
            {
                // The server flag is restored even if a check fails, so later tests run as host
                // again.
                UnityEngine.Networking.NetworkServer.active = true;
                Object.Destroy(remote.gameObject);
            }
        }

        [Fact]
        public void TeleportBurstsAndTrapViewsFollowTheirEvents()
        {
            KitArt();
            Vector3 from = Body.corePosition + Vector3.right * 3f, to = from + Vector3.forward * 10f;
            // The height of the core above the feet, used to place the bursts at foot level.
            float half = Body.corePosition.y - Body.footPosition.y;
            var model = Body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            int hidden = model.invisibilityCount;
            // One burst is made at each end of the teleport: the first at the start, the second at
            // the end.
            var bursts = Made<ParticleSystem>(() => ChamberKitEvents.RaiseTeleported(Body, from, to)).Where(p => p.name == "ChamberTeleportFx").ToArray();
            Assert.Equal(new[] { from.x, to.z }, new[] { bursts[0].transform.position.x, bursts[1].transform.position.z });
            Assert.Equal(from.y - half, bursts[0].transform.position.y, 3);
            // The model is hidden once during the teleport and shown again within 20 frames.
            Assert.Equal(hidden + 1, model.invisibilityCount);
            EngineLoop.RunFrames(20);
            Assert.All(bursts, b => Assert.True(b.particleCount > 0));
            Assert.Equal(hidden, model.invisibilityCount);
            EngineLoop.RunFrames(80);
            // Both bursts are destroyed within the next 80 frames.
            Assert.All(bursts, b => Assert.False(b));

            // a trap deploys spinning, arms after 2/3 s, turns to the acquired target and hides at the detonation
            Vector3 at = Body.footPosition + Vector3.left * 5f, back = -Vector3.forward;
            // Trap id 424242 links the later acquire and detonate raises to this view.
            var view = Assert.Single(Made<ChamberTrapVisual>(() => ChamberKitEvents.RaiseTrapPlaced(Body, 424242, at, Vector3.forward)));
            Transform rotator = view.transform.Find("TrapRotator");
            Assert.Equal(TrapLogic.Phase.Deploying, view.Phase);
            float small = view.transform.localScale.x;
            EngineLoop.RunFrames(45);
            Assert.Equal(TrapLogic.Phase.Armed, view.Phase);
            // Arming grows the trap to more than five times its deploying scale.
            Assert.True(view.transform.localScale.x > small * 5f);
            ChamberKitEvents.RaiseTrapAcquiring(Body, 424242, at, at + back * 4f);
            Assert.Equal(TrapLogic.Phase.Acquiring, view.Phase);
            Assert.Equal(at + back * 4f, view.Target);
            EngineLoop.RunFrames(30);
            Vector3 aim = rotator ? rotator.rotation * Vector3.left : back; // the user's art may have no rotator
            // The rotator's left axis, flattened, must point at the target behind the trap, to the
            // nearest degree.
            Assert.Equal(0f, Vector3.Angle(back, new Vector3(aim.x, 0f, aim.z)), 0);
            ChamberKitEvents.RaiseTrapDetonated(Body, 424242, at);
            // The detonation hides the view at once; it is destroyed within 125 frames.
            Assert.False(view.gameObject.activeSelf);
            EngineLoop.RunFrames(125);
            Assert.False(view);
        }

        [Fact]
        public void SlowFieldViewFadesOverItsLastSecondAndEnds()
        {
            KitArt();
            Vector3 at = Body.footPosition + Vector3.right * 20f;
            var view = Assert.Single(Made<ChamberSlowFieldView>(() => ChamberKitEvents.RaiseFieldSpawned(at)));
            Transform disc = view.transform.Find("ChamberFieldDisc");
            Material look = disc.GetComponent<MeshRenderer>().sharedMaterial;
            // The disc's emission map is the field glow texture.
            Assert.Equal(ChamberFieldFx.FieldGlow, look.GetTexture("_EmissionMap"));
            Color full = look.color;
            Quaternion turn = disc.rotation;
            // After 390 frames the disc has turned and its red and alpha are at half: the field is
            // partway through fading.
            EngineLoop.RunFrames(390);
            Assert.NotEqual(turn, disc.rotation);
            Assert.Equal(full.r * 0.5f, look.color.r, 2);
            Assert.Equal(full.a * 0.5f, look.color.a, 2);
            EngineLoop.RunFrames(35);
            // 35 more frames end the field, removing the view and its disc.
            Assert.False(view);
            Assert.False(disc);
        }

        [Fact]
        public void ChamberCamCommandsMoveTheDebugCameraAroundTheSurvivor()
        {
            // Two console commands are sent on one line, split by the semicolon.
            RoR2.Console.instance.SubmitCmd(null, "chamber_cam side; chamber_cam_dist 5");
            EngineLoop.RunFrames(2);
            Camera cam = Object.FindObjectsOfType<Camera>().Single(c => c.name == "ChamberDebugCamera");
            // The debug camera draws over the main camera.
            Assert.True(cam.depth > Camera.main.depth);
            Transform model = Body.modelLocator.modelTransform;
            // The angle, on the ground plane, between the model's facing and the direction from
            // the core to the camera: 90 for side, 180 for back.
            float Angle() => Vector3.Angle(Vector3.ProjectOnPlane(model.forward, Vector3.up), Vector3.ProjectOnPlane(cam.transform.position - Body.corePosition, Vector3.up));
            Vector3 offset = cam.transform.position - Body.corePosition;
            Assert.Equal(5f, new Vector3(offset.x, 0f, offset.z).magnitude, 3);
            // "side" at distance 5 puts the camera 5 m out horizontally and 0.3 m above the core,
            // looking back along the offset.
            Assert.Equal(0.3f, offset.y, 3);
            Assert.Equal(90f, Angle(), 1);
            Assert.Equal(0f, Vector3.Angle(cam.transform.forward, -offset), 1);

            RoR2.Console.instance.SubmitCmd(null, "chamber_cam BACK; chamber_cam_dist 50");
            EngineLoop.RunFrames(2);
            Assert.Equal(180f, Angle(), 1);
            // "BACK" in capitals is accepted, and a distance of 50 ends up 20 m from the point 0.3
            // m above the core.
            Assert.Equal(20f, Vector3.Distance(cam.transform.position, Body.corePosition + Vector3.up * 0.3f), 3);

            RoR2.Console.instance.SubmitCmd(null, "chamber_cam off; chamber_cam_dist 3.5");
            EngineLoop.RunFrames(2);
            // "off" destroys the debug camera.
            Assert.False(cam);
        }
    }
}
