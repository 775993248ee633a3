/*
 * Creates and holds the kit's own BepInEx config file. Bind makes the file once and binds every
 * entry, and readers then use the static entries. Reload re-reads the same file from disk so
 * edited values reach those entries. Entries stay null until Bind runs, so any code that reads
 * them earlier must handle null.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    // The kit's config file: model sizes, rifle hold, field damage and audio.
    internal static class ChamberKitConfig
    {
        public static ConfigEntry<bool>? FieldDamage;

        public static ConfigEntry<float>? WorldScale;

        public static ConfigEntry<bool>? ChamberAudio;

        public static ConfigEntry<float>? AudioVolume;

        public static ConfigEntry<float>? TrapScale;

        public static ConfigEntry<float>? AnchorGlow;

        /// <summary>Tour De Force hold-in-hand rotation and the body's size multiplier.</summary>
        public static ConfigEntry<float>? RifleYaw,
            RiflePitch,
            RifleRoll,
            ModelScale;

        /// <summary>
        /// Set before binding so a second call to Bind returns at once instead of creating another
        /// file object.
        /// </summary>
        static bool _bound;

        static ConfigFile? _file;

        public static void Reload()
        {
            try
            {
                // _file is null before Bind, so Reload does nothing until then.
                _file?.Reload();
            }
            catch (Exception ex)
            {
                // A failed read is logged as a warning and not rethrown to the caller.
                ChamberSkills.Log?.LogWarning("[Chamber skills] config reload failed: " + ex.Message);
            }
        }

        public static void Bind()
        {
            if (_bound) return;
            _bound = true;

            // The true argument saves the file on creation, so a missing file is written out with
            // the defaults.
            var cfg = new ConfigFile(
                System.IO.Path.Combine(Paths.ConfigPath, "modmaker.chamber.skills.cfg"), true);
            _file = cfg;
            // AcceptableValueRange makes BepInEx clamp out-of-range values from the file, so a
            // TrapScale of 10 reads as 8.
            TrapScale = cfg.Bind(
                "Model",
                "TrapScale",
                3f,
                new ConfigDescription(
                    "Size multiplier of the Trademark model (1 = the bundle's 1.5x VALORANT size). Needs a new trap.",
                    new AcceptableValueRange<float>(0.5f, 8f)
                )
            );
            AnchorGlow = cfg.Bind(
                "Model",
                "AnchorGlow",
                3f,
                new ConfigDescription(
                    "Brightness of the blue stripes on the Rendezvous anchor. Needs a restart.",
                    new AcceptableValueRange<float>(0f, 20f)
                )
            );
            // The three rifle angles have no range, so any degree value is accepted.
            RifleYaw = cfg.Bind(
                "Model",
                "RifleYaw",
                0f,
                "Tour De Force rifle turn in the hand, degrees. Re-read every time the rifle is equipped (edit, save, press R)."
            );
            RiflePitch = cfg.Bind(
                "Model",
                "RiflePitch",
                0f,
                "Tour De Force rifle tilt up/down in the hand, degrees. Re-read on equip."
            );
            RifleRoll = cfg.Bind(
                "Model",
                "RifleRoll",
                0f,
                "Tour De Force rifle roll about the barrel, degrees. Re-read on equip."
            );
            ModelScale = cfg.Bind(
                "Model",
                "ModelScale",
                1.15f,
                new ConfigDescription(
                    "Size multiplier of Chamber's body, in runs and in the lobby. Needs a restart.",
                    new AcceptableValueRange<float>(0.5f, 2f)
                )
            );
            // The slow field reads this value on every tick rather than caching it, so an edit
            // applies once the file is reloaded.
            FieldDamage = cfg.Bind(
                "Kit", "FieldDamage", true, "The slow field also deals 170% of Chamber's damage per second.");
            ChamberAudio = cfg.Bind(
                "Audio",
                "ChamberAudio",
                true,
                "Play Chamber's own sounds (wav files in the plugin's Audio folder) through Windows waveOut. No files = silent. Needs a restart."
            );
            // Clamped to 0..1 like the other ranged entries; a 1.5 in the file reads as 1.
            AudioVolume = cfg.Bind(
                "Audio",
                "Volume",
                0.8f,
                new ConfigDescription(
                    "Master volume of Chamber's own sounds.",
                    new AcceptableValueRange<float>(0f, 1f)
                )
            );
            WorldScale = cfg.Bind(
                "Kit",
                "WorldScale",
                1.5f,
                "Metres multiplier from VALORANT distances to RoR2 (informational: the kit constants are compiled with 1.5)."
            );
        }
    }
}
