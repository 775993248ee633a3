/*
 * Presses the Chamber survivor's four skill slots on the shared World body and checks the results:
 * health lost by spawned Lemurians, slot stock, the active skill definition, audio roles and log
 * lines. Input goes through the body's InputBankTest and time moves by stepping EngineLoop frames,
 * so every timing is a frame count at 60 frames per second. Harmony hooks installed once per
 * process record audio requests and on-hit events into static lists. The constructor clears kit
 * state, traps and fields, zeroes crit and records a log mark, and Dispose destroys what the test
 * spawned. Each test stands at its own stage coordinates so monsters and traps from one test stay
 * out of another's reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChamberMod.Skills;
using ChamberMod.Skills.States;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;
using P = ChamberExample.Program;

namespace ChamberMod.Tests
{
    // The four skills pressed in the shared run, each test at its own corner of the stage.
    [Collection("world")]
    public sealed class SkillTests : IDisposable
    {
        // What the plugin asks of the audio and of the game's on-hit events, seen through Harmony.
        private static readonly List<string> Played = new List<string>();
        private static readonly List<string> OnHits = new List<string>();

        /// <summary>
        /// Runs once before the first instance, so each hook is installed a single time for the
        /// whole process.
        /// </summary>
        static SkillTests()
        {
            var harmony = new Harmony("tests.skills");
            // Both hooks are given as prefixes and return void, so the patched methods still run
            // after the record is taken; Harmony binds prefix parameters by name, so role and
            // damageInfo must match the names in the patched methods.
            harmony.Patch(AccessTools.Method(typeof(ChamberAudio), nameof(ChamberAudio.Play)), new HarmonyMethod(typeof(SkillTests), nameof(SeePlay)));
            harmony.Patch(AccessTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy)), new HarmonyMethod(typeof(SkillTests), nameof(SeeHit)));
        }

        private static void SeePlay(string role) { lock (Played) Played.Add(role); }
        /// <summary>
        /// Records the inflictor's name, or "none" when it is null or destroyed, followed by the
        /// proc coefficient, so a slow-field tick appears as "ChamberSlowField 0.5".
        /// </summary>
        private static void SeeHit(DamageInfo damageInfo) { lock (OnHits) OnHits.Add($"{(damageInfo.inflictor ? damageInfo.inflictor.name : "none")} {damageInfo.procCoefficient}"); }

        private readonly World world;
        /// <summary>
        /// Holds both body and master objects of every monster this test spawned, for Dispose.
        /// </summary>
        private readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// Holds the body's base crit, which Dispose puts back after the constructor zeroes it.
        /// </summary>
        private readonly float crit;
        /// <summary>
        /// Count of log lines present when this test began; Lines skips them so earlier tests'
        /// output cannot satisfy an assertion.
        /// </summary>
        private readonly int mark;

        private CharacterBody Me => world.Body;
        private InputBankTest In => Me.inputBank;

        public SkillTests(World world)
        {
            this.world = world;
            // No kit state, trap or field left by another test; no random crits.
            var tdf = Me.GetComponent<ChamberTdfKit>();
            while (tdf && tdf.Logic.Equipped) EngineLoop.RunFrames(30);
            // Drops any Rendezvous anchor without moving the body.
            var kit = Me.GetComponent<ChamberRendezvousKit>();
            if (kit) kit.ClearWithoutTeleport();
            Clear();
            crit = Me.baseCrit;
            Me.baseCrit = 0f;
            Me.MarkAllStatsDirty();
            // Unity destroys objects at the end of a frame, so these frames let the cleared traps,
            // fields and the dirty stats settle before the slots are reset.
            EngineLoop.RunFrames(80);
            // Reset gives every slot its starting stock, which is why Trademark is expected to
            // hold 2 charges at the start.
            foreach (var slot in Me.GetComponents<GenericSkill>()) slot.Reset();
            lock (Played) Played.Clear();
            lock (OnHits) OnHits.Clear();
            // Taken under the same lock LogEvent uses, so a line logged on another thread cannot
            // slip between the count and the mark.
            lock (world.Lines) mark = world.Lines.Count;
        }

        public void Dispose()
        {
            // Skips objects that are already gone, such as a monster that died and was cleaned up.
            foreach (var g in spawned) if (g) UnityEngine.Object.Destroy(g);
            Clear();
            Me.baseCrit = crit;
            Me.MarkAllStatsDirty();
            // One frame lets the deferred destroys complete before the next test's constructor
            // runs.
            EngineLoop.RunFrames(1);
        }

        private static void Clear()
        {
            // Destroys every trap and slow field in the scene, whoever owns it.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<ChamberTrap>()) UnityEngine.Object.Destroy(t.gameObject);
            foreach (var f in UnityEngine.Object.FindObjectsOfType<ChamberSlowField>()) UnityEngine.Object.Destroy(f.gameObject);
        }

        private List<string> Lines(string part)
        {
            // Returns only lines logged after this test's mark that contain part, as a copy taken
            // under the lock.
            lock (world.Lines) return world.Lines.Skip(mark).Where(l => l.Contains(part)).ToList();
        }

        private Vector3 Go(Vector3 feet)
        {
            // Moves the body to feet, faces it along +Z and runs two frames so the move takes
            // effect; returns feet so callers can build positions from it.
            TeleportHelper.TeleportBody(Me, feet, false);
            In.aimDirection = Vector3.forward;
            EngineLoop.RunFrames(2);
            return feet;
        }

        private CharacterBody Monster(Vector3 feet)
        {
            var body = GameHost.SpawnMonster("Lemurian", feet);
            spawned.Add(body.gameObject);
            // The master is tracked as well so Dispose removes it with the body.
            spawned.Add(body.masterObject);
            return body;
        }

        private static Vector3 Head(CharacterBody body) =>
            body.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("HeadHurtBox").position;

        /// <summary>
        /// Health taken so far, as full health minus current health.
        /// </summary>
        private static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;

        private void Aim(Vector3 at) => P.Aim(In, at);

        [Fact]
        public void HeadhunterIsAnAgileFullDamageShotAtAnyRange()
        {
            var at = Go(new Vector3(-170f, 0f, -170f));
            var monster = Monster(at + new Vector3(0f, 0f, 70f));  // past the default falloff's 60 m
            Aim(monster.corePosition);
            In.sprint.PushState(true);
            In.moveVector = Vector3.forward;
            In.skill1.PushState(true);
            // Sprint, forward movement and the primary are all held during this single frame, and
            // isSprinting is sampled right after it.
            EngineLoop.RunFrames(1);
            bool sprinting = Me.isSprinting;
            In.sprint.PushState(false);
            In.moveVector = Vector3.zero;
            In.skill1.PushState(false);
            EngineLoop.RunFrames(30);
            Assert.True(sprinting);                               // agile: the press keeps the sprint
            // Crit is zeroed, so the shot lands exactly 1.5 times body damage even at 70 m; e.g.
            // damage 12 gives 18.
            Assert.Equal(1.5f * Me.damage, Lost(monster), 3);
            Assert.Contains("headhunter_fire", Played);
        }

        [Fact]
        public void TrademarkLandsArmsAcquiresAndDetonatesIntoASlowField()
        {
            var at = Go(new Vector3(170f, 0f, -170f));
            var monster = Monster(at + new Vector3(0f, 0f, 16f));
            var slot = Me.skillLocator.secondary;
            Aim(at + new Vector3(0f, 0f, 40f));                   // ground past 36 m: refused, "too far"
            P.Press(ref In.skill2, In, 30);
            // A refused press costs no stock, so the slot still holds both charges.
            Assert.Equal(2, slot.stock);
            Assert.Contains("cannot_use_teleport", Played);
            Assert.Empty(Lines("Trademark placed"));

            Aim(at + new Vector3(0f, 0f, 10f));
            P.Press(ref In.skill2, In, 30);
            Assert.Equal(1, slot.stock);
            // The trap sits 0.05 m above the aimed ground, and (1/30) is the owner's live trap
            // count out of the limit.
            Assert.EndsWith($"placed at {at + new Vector3(0f, 0.05f, 10f)} (1/30)", Lines("Trademark placed").Single());
            EngineLoop.RunFrames(110);                            // armed at 2/3 s, acquired 0.9 s later
            // The last word of each Trademark log line, in logging order.
            Assert.Equal(new[] { "(1/30)", "Armed", "Acquiring", "Detonate" }, Lines("] Trademark ").Select(l => l.Split(' ').Last()));
            Assert.Single(Lines("slow field at"));
            EngineLoop.RunFrames(30);
            Assert.True(monster.HasBuff(RoR2Content.Buffs.Slow80));
            EngineLoop.RunFrames(60 * 7);                         // 12 ticks in 6 s, then no more
            // One tick is damage × 1.7 × 0.5; with damage 12 a tick is 10.2 and the twelve total
            // 122.4.
            float tick = Me.damage * 1.7f * 0.5f;
            Assert.Equal(12 * tick, Lost(monster), 2);
            // Each tick reaches OnHitEnemy with the slow field as inflictor and a 0.5 proc
            // coefficient.
            Assert.Equal(12, OnHits.Count(h => h == "ChamberSlowField 0.5"));
            EngineLoop.RunFrames(60);
            // One second after the ticks stop, the monster no longer has the slow.
            Assert.False(monster.HasBuff(RoR2Content.Buffs.Slow80));
        }

        [Fact]
        public void TrapRearmsWhenItsEnemyLeavesAndAnOwnerKeepsThirty()
        {
            var at = Go(new Vector3(170f, 0f, 100f));
            Aim(at + new Vector3(0f, 0f, 10f));
            P.Press(ref In.skill2, In, 30);
            // 60 frames passes the 2/3 s arming delay before the monster appears.
            EngineLoop.RunFrames(60);
            var monster = Monster(at + new Vector3(0f, 0f, 20f));
            EngineLoop.RunFrames(20);                             // acquiring, not yet detonated
            // 60 m out takes the monster away from the trap while it is acquiring.
            TeleportHelper.TeleportBody(monster, at + new Vector3(0f, 0f, 60f), false);
            EngineLoop.RunFrames(50);                             // cancelled, re-arming for 1 s
            // Skip(1) drops the placement line, whose last word is the count.
            Assert.Equal(new[] { "Armed", "Acquiring", "Cancelled" }, Lines("] Trademark ").Skip(1).Select(l => l.Split(' ').Last()));
            EngineLoop.RunFrames(20);
            // A second Armed line shows the trap re-armed after the cancel.
            Assert.Equal(2, Lines("Trademark Armed").Count);
            TeleportHelper.TeleportBody(monster, at + new Vector3(0f, 0f, 20f), false);
            EngineLoop.RunFrames(80);
            // Back at 20 m, the re-armed trap goes through acquiring to a single detonation.
            Assert.Single(Lines("Trademark Detonate"));

            // The 31st trap of one owner bursts the oldest live one.
            var first = ChamberTrap.Place(Me, at + new Vector3(-20f, 0f, 0f)).transform.position;
            // With the placement above, this makes 30 live traps one metre apart.
            for (int i = 1; i < 30; i++) ChamberTrap.Place(Me, at + new Vector3(-20f, 0f, i));
            Assert.EndsWith("(30/30)", Lines("Trademark placed").Last());
            // The 31st keeps the count at 30 by bursting the oldest trap, whose slow field is
            // logged at the position captured as first.
            ChamberTrap.Place(Me, at + new Vector3(-20f, 0f, 30f));
            Assert.EndsWith("(30/30)", Lines("Trademark placed").Last());
            Assert.EndsWith("slow field at " + first, Lines("slow field at").Last());
        }

        [Fact]
        public void TrademarkChargesRechargeEachOnItsOwn()
        {
            var at = Go(new Vector3(100f, 0f, -170f));
            var slot = Me.skillLocator.secondary;
            Aim(at + new Vector3(0f, 0f, 10f));
            P.Press(ref In.skill2, In, 30);
            // Frame count runs from the first press: the second press starts at frame 240, 4 s in.
            EngineLoop.RunFrames(60 * 4 - 30);
            P.Press(ref In.skill2, In, 30);                       // 4 s later
            Assert.Equal(0, slot.stock);
            // Now at frame 490, just past the first charge's 8 s at frame 480.
            EngineLoop.RunFrames(60 * 4 - 30 + 10);
            Assert.Equal(1, slot.stock);                          // the first back after its 8 s
            // Now at frame 710, short of frame 720 where the second charge's own 8 s ends.
            EngineLoop.RunFrames(60 * 4 - 20);
            Assert.Equal(1, slot.stock);
            // Frame 730 passes frame 720, so the second charge is back.
            EngineLoop.RunFrames(20);
            Assert.Equal(2, slot.stock);                          // the second after its own 8 s, not 16
        }

        [Fact]
        public void RendezvousAnchorsThenTeleportsWithALockoutAndABarrier()
        {
            var at = Go(new Vector3(-170f, 0f, 100f));
            var slot = Me.skillLocator.utility;
            var anchor = at + new Vector3(0f, 0f, 60f);           // aimed ground within 61.2 m
            Aim(anchor);
            // The press stores the anchor; the utility slot swaps to the active definition and
            // keeps its one charge.
            P.Press(ref In.skill3, In, 10);
            EngineLoop.RunFrames(60);
            Assert.Single(Lines("anchor placed at " + anchor));
            Assert.Same(ChamberKitSkills.RendezvousActive, slot.skillDef);
            Assert.Equal(1, slot.stock);

            Go(at + new Vector3(0f, 0f, -55f));                   // 115 m away, within 121.5 m
            P.Press(ref In.skill3, In, 10);
            // The body lands exactly on the anchor point.
            Assert.Equal(anchor, Me.footPosition);
            Assert.Single(Lines("Rendezvous teleport 115.0 m, lockout 1.2 s"));
            Assert.Equal(0, slot.stock);
            Assert.Same(ChamberKitSkills.Rendezvous, slot.skillDef);
            float granted = Me.healthComponent.barrier;
            // The barrier granted is 10% of full barrier, allowing half a point lost to decay
            // before the check.
            Assert.InRange(granted, 0.1f * Me.healthComponent.fullBarrier - 0.5f, 0.1f * Me.healthComponent.fullBarrier);
            float decay = Me.healthComponent.fullBarrier / 30f;   // the game's own decay per second

            Aim(anchor + new Vector3(0f, 0f, 10f));
            P.Press(ref In.skill2, In, 10);                       // locked out: no skill starts
            // Both Trademark charges remain because the locked-out press started nothing.
            Assert.Equal(2, Me.skillLocator.secondary.stock);
            EngineLoop.RunFrames(50);
            // The drain must beat one second of normal decay by half a point; with full barrier
            // 100 the loss must exceed 3.83.
            Assert.True(granted - Me.healthComponent.barrier > decay + 0.5f);   // 1 s on: drains faster
            var kit = Me.GetComponent<ChamberRendezvousKit>();
            Assert.True(kit.Logic.Locked);
            // 10 + 50 + 15 frames is 1.25 s since the teleport, just past the 1.2 s lockout.
            EngineLoop.RunFrames(15);                             // 1.2 s after the teleport
            Assert.False(kit.Logic.Locked);
        }

        [Fact]
        public void RendezvousRefundsOutOfReachAndRecallsOnAHold()
        {
            var at = Go(new Vector3(100f, 0f, 170f));
            var slot = Me.skillLocator.utility;
            // Aiming straight up hits no ground, so the press is refunded with a refusal sound and
            // the charge kept.
            In.aimDirection = Vector3.up;
            P.Press(ref In.skill3, In, 10);
            Assert.Single(Lines("Rendezvous: no ground within range, refunded"));
            Assert.Contains("cannot_use_teleport", Played);
            Assert.Equal(1, slot.stock);

            Aim(at + new Vector3(0f, 0f, -20f));
            P.Press(ref In.skill3, In, 10);
            EngineLoop.RunFrames(60);
            // 20 m to 150 m behind the start is 130 m from the anchor, beyond the teleport range.
            Go(at + new Vector3(0f, 0f, -150f));                  // 130 m from the anchor
            Assert.Contains("out_range_teleport", Played);
            Assert.Same(ChamberKitSkills.Rendezvous, slot.skillDef);       // the active icon goes out with the range
            P.Press(ref In.skill3, In, 10);
            Assert.Single(Lines("Rendezvous: OutOfRange"));
            // 80 m from the anchor is back in range, restoring the active icon.
            Go(at + new Vector3(0f, 0f, -100f));
            Assert.Contains("in_range_teleport", Played);
            Assert.Same(ChamberKitSkills.RendezvousActive, slot.skillDef);
            // 8 m above the ground the body is airborne, so the press is refused while the anchor
            // and charge stay.
            TeleportHelper.TeleportBody(Me, at + new Vector3(0f, 8f, -100f), false);
            P.Press(ref In.skill3, In, 10);
            Assert.Single(Lines("Rendezvous: NotGrounded"));
            var kit = Me.GetComponent<ChamberRendezvousKit>();
            Assert.True(kit.Logic.HasAnchor);
            Assert.Equal(1, slot.stock);

            EngineLoop.RunFrames(120);                            // landed
            In.skill3.PushState(true);
            // 80 frames is about 1.33 s, short of the hold needed to recall.
            EngineLoop.RunFrames(80);
            Assert.Empty(Lines("anchor recalled"));
            EngineLoop.RunFrames(20);                             // held 1.5 s
            In.skill3.PushState(false);
            // No frame runs between release and this check, so the recall was logged while the
            // button was still held, between 80 and 100 frames.
            Assert.Single(Lines("anchor recalled"));
            Assert.False(kit.Logic.HasAnchor);
            Assert.Same(ChamberKitSkills.Rendezvous, slot.skillDef);
            // A recall costs no charge and returns the slot to its plain definition.
            Assert.Equal(1, slot.stock);
        }

        [Fact]
        public void ExtraRendezvousChargesCutItsCooldownOnEveryRecalculation()
        {
            var slot = Me.skillLocator.utility;
            try
            {
                slot.bonusStockFromBody = 2;
                Me.MarkAllStatsDirty();
                EngineLoop.RunFrames(2);
                // An explicit recalculation after the frames reads the cooldown with two bonus
                // charges: 12 s becomes 7.5 s.
                Me.RecalculateStats();
                Assert.Equal(12f - 4.5f, slot.finalRechargeInterval, 3);
                slot.bonusStockFromBody = 1;
                // Recalculating with one bonus charge gives 9 s, counted again from the 12 s base
                // and not from 7.5 s.
                Me.RecalculateStats();
                Assert.Equal(12f - 3f, slot.finalRechargeInterval, 3);
            }
            finally
            {
                // Always restored so later tests see the normal 12 s cooldown.
                slot.bonusStockFromBody = 0;
                Me.RecalculateStats();
            }
        }

        [Fact]
        public void TourDeForceFiresAPiercingStreakThatKillsIntoFieldsThenHolsters()
        {
            var at = Go(new Vector3(-100f, 0f, -170f));
            var near = Monster(at + new Vector3(0f, 0f, 20f));
            var far = Monster(at + new Vector3(0f, 0f, 30f));     // behind it on the same line
            var model = Me.modelLocator.modelTransform.GetComponent<CharacterModel>();
            // The first special press swaps the primary to the Tour De Force shot with 5 rounds.
            P.Press(ref In.skill4, In, 10);
            var kit = Me.GetComponent<ChamberTdfKit>();
            Assert.Same(ChamberKitSkills.TdfShot, Me.skillLocator.primary.skillDef);
            Assert.Equal(5, kit.Logic.Ammo);
            // A second press scopes in and hides the model through one invisibility count.
            P.Press(ref In.skill4, In, 10);
            Assert.True(kit.Logic.Scoped);
            Assert.Equal(1, model.invisibilityCount);
            EngineLoop.RunFrames(30);
            Assert.Equal(15f, Camera.main.fieldOfView, 1);        // the Railgunner scope's view

            // Each weak-point hit raises the streak on its own target; the far one takes 75%.
            float[] streak = { 9f, 11.5f, 14f };
            float nearTaken = 0f, farTaken = 0f;
            for (int shot = 0; shot < 3; shot++)
            {
                Aim(Head(near));
                P.Press(ref In.skill1, In, 50);
                // The extra factor is 10/111.5 for the near target at 20 m and 20/111.5 for the
                // far one at 30 m; on the first shot the near one expects about 9.81 × damage.
                float atNear = Me.damage * streak[shot] * (1f + 10f / 111.5f);
                float atFar = 0.75f * Me.damage * streak[shot] * (1f + 20f / 111.5f);
                // Measured as the health lost since the previous shot, within 1%.
                Assert.InRange(Lost(near) - nearTaken, atNear * 0.99f, atNear * 1.01f);
                Assert.InRange(Lost(far) - farTaken, atFar * 0.99f, atFar * 1.01f);
                nearTaken = Lost(near);
                farTaken = Lost(far);
                // Each shot adds one mark stack to the near target.
                Assert.Equal(shot + 1, near.GetBuffCount(ChamberTdfKit.MarkBuff));
            }
            P.Press(ref In.skill1, In, 50);                       // the fourth kills both
            Assert.False(near.healthComponent.alive || far.healthComponent.alive);
            // Each of the two kills leaves a slow field.
            Assert.Equal(2, Lines("Tour De Force kill field at").Count);
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ChamberSlowField>().Length);

            // While rounds remain the special holds its charge.
            Assert.Equal(1, Me.skillLocator.special.stock);
            P.Press(ref In.skill1, In, 50);                       // the last shot empties it
            Assert.Equal(5, Lines("Tour De Force shot").Count);
            Assert.Single(Lines("Tour De Force holstered: empty"));
            Assert.Same(ChamberSkills.Headhunter, Me.skillLocator.primary.skillDef);
            Assert.Equal(0, model.invisibilityCount);
            Assert.Equal(0, Me.skillLocator.special.stock);
            // Emptying the round holsters the gun and starts the special's cooldown, read here
            // between 19 and 20 s.
            Assert.InRange(Me.skillLocator.special.cooldownRemaining, 19f, 20f);
        }

        [Fact]
        public void TourDeForceHolstersAfterTenIdleSeconds()
        {
            Go(new Vector3(-30f, 0f, -170f));
            P.Press(ref In.skill4, In, 10);
            // Nine seconds of no shots, short of the idle holster.
            EngineLoop.RunFrames(60 * 9);
            Assert.Empty(Lines("holstered"));
            P.Press(ref In.skill4, In, 10);                       // scoping is not firing
            // 10 + 540 + 10 + 60 frames is about 10.3 s since drawing, and the scope press did not
            // restart the idle timer.
            EngineLoop.RunFrames(60);
            Assert.Single(Lines("Tour De Force holstered: idle 10.0s"));
            Assert.Equal(0, Me.skillLocator.special.stock);
        }

        [Fact]
        public void OnlyChamberSpecialDamageGetsTheRoundAndItsKillsAField()
        {
            var at = Go(new Vector3(30f, 0f, -170f));
            CharacterBody a = Monster(at + new Vector3(-5f, 0f, 10f)), b = Monster(at + new Vector3(5f, 0f, 10f));
            var c = Monster(at + new Vector3(0f, 0f, 20f));
            // Kills the victim with 10000 damage whose damage type is the given source, then
            // returns the same DamageInfo so its inflictor can be read afterwards.
            DamageInfo Kill(CharacterBody victim, CharacterBody attacker, DamageSource source)
            {
                var info = new DamageInfo { attacker = attacker.gameObject, damage = 1e4f, damageType = source };
                victim.healthComponent.TakeDamage(info);
                Assert.False(victim.healthComponent.alive);
                return info;
            }
            // A Special kill by a monster attacker gets no round.
            Assert.Null(Kill(c, b, DamageSource.Special).inflictor);
            // Chamber's own kill with a Primary source gets no round either.
            Assert.Null(Kill(a, Me, DamageSource.Primary).inflictor);
            // Only Chamber plus Special gets the Tour De Force round as inflictor, and that kill
            // leaves a field at the victim's core.
            Assert.Same(FireTourDeForce.TdfRound, Kill(b, Me, DamageSource.Special).inflictor);
            Assert.EndsWith(" at " + b.corePosition, Lines("Tour De Force kill field").Single());
        }
    }
}
