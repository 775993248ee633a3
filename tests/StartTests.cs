using System.Linq;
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
            Assert.NotEqual("CHAMBER_BODY_NAME", Language.GetString(survivor.displayNameToken));

            CharacterBody body = world.Body;
            Assert.Equal("CHAMBER_BODY_NAME", body.baseNameToken);
            SkillLocator skills = body.skillLocator;
            Assert.Equal(new[] { "ChamberPrimaryFamily", "ChamberSecondaryFamily", "ChamberUtilityFamily", "ChamberSpecialFamily" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillFamily.name));
            Assert.Contains(body.GetComponents<EntityStateMachine>(), m => m.customName == "ChamberUtility");
            Assert.True(skills.passiveSkill.enabled);
            Assert.True(world.Logged("survivor registered"));
            Assert.False(world.Logged("balance guard"));
        }
    }
}
