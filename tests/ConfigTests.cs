/*
 * Checks four start-up results of the mod against the shared world: the skills config file and its
 * reload on rifle equip, the start-timings log, the post-processing assembly-type cache, and the
 * Ukrainian language folder with its texts. The config test edits the file on disk and raises an
 * equip and a holster so the kit reads it again. The config and language tests put the file or the
 * current language back in finally blocks, because every class in the collection sees the same
 * world.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using ChamberMod.Skills;
using RoR2;
using StbImageSharp;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace ChamberMod.Tests
{
    /// <summary>
    /// Every class in the "world" collection gets the same World fixture, and xUnit runs the
    /// classes of one collection one after another, so the state changed here is seen by the next
    /// test.
    /// </summary>
    [Collection("world")]
    public sealed class ConfigTests
    {
        private readonly World world;
        public ConfigTests(World world) { this.world = world; }

        [Fact]
        public void ConfigFileIsWrittenAndReloadedOnRifleEquip()
        {
            string path = Path.Combine(Paths.ConfigPath, "modmaker.chamber.skills.cfg");
            string original = File.ReadAllText(path);
            // Carriage returns are stripped before the check, so it passes whether the file was
            // written with CRLF or LF line endings.
            Assert.Contains("## Size multiplier of Chamber's body, in runs and in the lobby. Needs a restart.\n" +
                "# Setting type: Single\n# Default value: 1.15\n# Acceptable value range: From 0.5 to 2\nModelScale = 1.15\n",
                original.Replace("\r", ""));
            Assert.Contains("[Audio]", original);
            // The replace below needs the text "RifleYaw = 0" in the file; if the baseline
            // differed, the edit would do nothing and the check for 12.5 would fail.
            Assert.Equal(0f, ChamberKitConfig.RifleYaw!.Value);
            try
            {
                // An edited value is read on the next equip; one out of its range is clamped.
                File.WriteAllText(path, original.Replace("RifleYaw = 0", "RifleYaw = 12.5").Replace("Volume = 0.8", "Volume = 5"));
                // The equip is what triggers the reload; the holster pairs it.
                ChamberKitEvents.RaiseEquipped(world.Body);
                ChamberKitEvents.RaiseHolstered(world.Body);
                Assert.Equal(12.5f, ChamberKitConfig.RifleYaw.Value);
                Assert.Equal(1f, ChamberKitConfig.AudioVolume!.Value);

                // A file that cannot be read logs a warning and keeps the values in memory.
                File.Delete(path);
                ChamberKitEvents.RaiseEquipped(world.Body);
                ChamberKitEvents.RaiseHolstered(world.Body);
                // With the file deleted, the reload fails and logs at Warning level instead of
                // resetting the values.
                Assert.True(world.Logged("config reload failed", "Warning"));
                Assert.Equal(12.5f, ChamberKitConfig.RifleYaw.Value);
            }
            finally
            {
                // The file alone is not enough: without the explicit Reload, RifleYaw would stay
                // at 12.5 in memory for the later tests, as the check after the block shows.
                File.WriteAllText(path, original);
                ChamberKitConfig.Reload();
            }
            Assert.Equal(0f, ChamberKitConfig.RifleYaw.Value);
        }

        [Fact]
        public void StartTimingsHoldTheLogUntilTheGameHasLoaded()
        {
            string path = Path.Combine(Paths.BepInExRootPath, "ChamberStartTimings.log");
            string[] lines = File.ReadAllLines(path);
            Assert.Equal("seconds  gap  source: line", lines[0]);
            // Each line after the header has padded seconds with two decimals, a gap that may be
            // negative, two spaces, then a source that ends in ": ".
            Assert.All(lines.Skip(1), l => Assert.Matches(@"^ *\d+\.\d\d +-?\d+\.\d\d  \S.*: ", l));
            Assert.Contains(lines, l => l.Contains("Chamber: [Chamber] survivor registered"));
            Assert.Contains(lines, l => l.EndsWith("BepInEx: Chainloader startup complete"));
            Assert.Contains(lines, l => l.Contains("  Unity Log: Game loaded"));
            // The live body starts after the game has loaded, so its line must not reach the file.
            Assert.DoesNotContain(lines, l => l.Contains("live body started"));

            // Logging after the load must not grow the file, and the timer must have taken itself
            // out of BepInEx's listeners.
            long length = new FileInfo(path).Length;
            new ManualLogSource("ConfigTests").LogInfo("a line after the game has loaded");
            Assert.Equal(length, new FileInfo(path).Length);
            Assert.DoesNotContain(Logger.Listeners, l => l is ChamberStartTimer);
        }

        [Fact]
        public void AssemblyTypeCacheLeavesOutHookAssemblies()
        {
            Type hook = DefineType("MMHOOK_Test"), other = DefineType("ChamberTestData");
            // Clearing the private static cache forces the next call to rebuild it, so the rebuild
            // includes the two dynamic assemblies made just above.
            FieldInfo cache = typeof(RuntimeUtilities).GetField("m_AssemblyTypes", BindingFlags.NonPublic | BindingFlags.Static)!;
            cache.SetValue(null, null);

            Type[] types = RuntimeUtilities.GetAllAssemblyTypes().ToArray();
            Assert.DoesNotContain(types, t => t.Assembly.GetName().Name.StartsWith("MMHOOK"));
            Assert.DoesNotContain(hook, types);
            Assert.Contains(other, types);
            Assert.Contains(typeof(ChamberPlugin), types);
            // The second call must hand back the cached object itself rather than scan the
            // assemblies again.
            Assert.Same(cache.GetValue(null), RuntimeUtilities.GetAllAssemblyTypes());
        }

        /// <summary>
        /// Builds a run-only dynamic assembly whose assembly, module and namespace all carry the
        /// given name, holding one public empty type called Thing.
        /// </summary>
        private static Type DefineType(string assembly)
        {
            var builder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(assembly), AssemblyBuilderAccess.Run);
            return builder.DefineDynamicModule(assembly).DefineType(assembly + ".Thing", TypeAttributes.Public).CreateType();
        }

        [Fact]
        public void UkrainianLanguageFolderAndTexts()
        {
            string folder = Path.Combine(Paths.CachePath, "ChamberLanguage", "uk");
            Assert.Contains("\"selfname\": \"Українська\"", File.ReadAllText(Path.Combine(folder, "language.json")));
            // The icon is decoded as RGBA, four bytes per pixel, with rows in file order.
            ImageResult icon = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(folder, "icon.png")), ColorComponents.RedGreenBlueAlpha);
            Assert.Equal((16, 11), (icon.Width, icon.Height));
            // Blue over yellow: the first PNG row is the top one.
            Assert.Equal(new byte[] { 0, 87, 183 }, icon.Data.Take(3));
            // The last pixel starts four bytes from the end; the check takes its red, green and
            // blue and skips its alpha.
            Assert.Equal(new byte[] { 255, 215, 0 }, icon.Data.Skip(icon.Data.Length - 4).Take(3));

            Language uk = Language.GetAllLanguages().Single(l => l.name == "uk");
            Assert.Equal("Українська", uk.selfName);
            // The English text is read before switching, so it can show that the Ukrainian one
            // differs.
            string english = Language.GetString("CHAMBER_BODY_SUBTITLE");
            try
            {
                Language.SetCurrentLanguage("uk");
                Assert.Equal(ChamberSkillTokens.Translations["uk"]["CHAMBER_BODY_SUBTITLE"], Language.GetString("CHAMBER_BODY_SUBTITLE"));
                Assert.NotEqual(english, Language.GetString("CHAMBER_BODY_SUBTITLE"));
                // The description must hold at least one letter of the Ukrainian Cyrillic
                // alphabet.
                Assert.Matches("[А-Яа-яІіЇїЄєҐґ]", Language.GetString("CHAMBER_DESCRIPTION"));
            }
            finally
            {
                // The language is set back to English even when a check fails, so the later tests
                // read English strings.
                Language.SetCurrentLanguage("en");
            }
        }
    }
}
