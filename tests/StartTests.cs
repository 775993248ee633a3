/*
 * Checks that the Chamber survivor, body and master are in the game's catalogs with their four
 * skill families, and that the balance guard reports only specs pushed out of bounds. Both tests
 * run in the shared World, and the second puts back the shared spec values it changes, even if an
 * assertion fails.
 */
using System.Linq;
using ChamberMod.Skills;
using RoR2;
using Xunit;

namespace ChamberMod.Tests
{
    [Collection("world")]
    public sealed class StartTests
    {
        private readonly World world;
        public StartTests(World world) { this.world = world; }

        [Fact]
        public void SurvivorIsRegisteredAndPlayable()
        {
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("Chamber");
            Assert.NotNull(survivor);
            Assert.Same(survivor.bodyPrefab, BodyCatalog.FindBodyPrefab("ChamberBody"));
            Assert.Equal("ChamberBody", MasterCatalog.FindMasterPrefab("ChamberMaster").GetComponent<CharacterMaster>().bodyPrefab.name);
            // The display token resolves to text, so a language entry exists for it.
            Assert.NotEqual("CHAMBER_BODY_NAME", Language.GetString(survivor.displayNameToken));

            CharacterBody body = world.Body;
            Assert.Equal("CHAMBER_BODY_NAME", body.baseNameToken);
            SkillLocator skills = body.skillLocator;
            Assert.Equal(new[] { "ChamberPrimaryFamily", "ChamberSecondaryFamily", "ChamberUtilityFamily", "ChamberSpecialFamily" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillFamily.name));
            // The body carries the separate state machine that utility skills run on.
            Assert.Contains(body.GetComponents<EntityStateMachine>(), m => m.customName == "ChamberUtility");
            Assert.True(skills.passiveSkill.enabled);
            Assert.True(world.Logged("survivor registered"));
            // No balance warning was logged when the world started.
            Assert.False(world.Logged("balance guard"));
        }

        [Fact]
        public void BalanceGuardFlagsOnlyDriftedSpecs()
        {
            // With the default ceiling the shipped specs report no problems.
            Assert.Empty(ChamberSkillMath.Validate());
            var head = ChamberSkillMath.Specs.First(s => s.Name == "Headhunter");
            var rendezvous = ChamberSkillMath.Specs.First(s => s.Name == "Rendezvous");
            // Saved so the finally block can restore the shared specs for other tests.
            float coefficient = head.DamageCoefficient, duration = rendezvous.BaseDuration, cooldown = rendezvous.Cooldown;
            try
            {
                // 5 / 0.528 against 1 / 0.15 is 1.42x, over the 1.25 ceiling; Rendezvous has no
                // reference damage, so only its duration and cooldown are checked.
                head.DamageCoefficient = 5f;
                rendezvous.BaseDuration = 0f;
                rendezvous.Cooldown = 0f;
                var problems = ChamberSkillMath.Validate(1.25f);
                // One damage problem for Headhunter and two for Rendezvous.
                Assert.Equal(3, problems.Count);
                // The Headhunter message starts with its 1.42 ratio.
                Assert.StartsWith("Headhunter: 1", problems[0]);
                Assert.Equal(new[] { "Rendezvous: base duration must be > 0", "Rendezvous: cooldown must be > 0" }, problems.Skip(1));
            }
            finally
            {
                // Restored in all cases because the specs are shared by every test in the process.
                head.DamageCoefficient = coefficient;
                rendezvous.BaseDuration = duration;
                rendezvous.Cooldown = cooldown;
            }
        }
    }
}
