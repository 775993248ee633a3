/*
 * Loads optional skill icons from PNG files and builds a recoloured copy. Load reads
 * Chamber{skill}.png from the Icons folder, decodes it into a point-filtered, clamped texture and
 * wraps it in a centred sprite at 25 pixels per unit. LoadTinted passes that sprite's pixels
 * through ChamberKit.TintBackground into a new texture and sprite. Failures log a warning and give
 * null.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Huntress;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    // Optional PNG skill icons from the Icons folder; a missing file gives null.
    internal static class ChamberSkillIcons
    {
        // The loaded icon with its background tinted to the given colour.
        public static Sprite LoadTinted(string skill, byte r, byte g, byte b)
        {
            Sprite orig = Load(skill);
            if (!orig || !orig.texture) return null;
            try
            {
                Texture2D t = orig.texture;
                Color32[] px = t.GetPixels32();
                // Flattened to four bytes per pixel in r, g, b, a order, so pixel 2 occupies bytes
                // 8 to 11; the result is read back in the same layout.
                byte[] rgba = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++)
                {
                    rgba[i * 4] = px[i].r; rgba[i * 4 + 1] = px[i].g;
                    rgba[i * 4 + 2] = px[i].b; rgba[i * 4 + 3] = px[i].a;
                }
                // An output shorter than the input makes the read-back loop throw, which the catch
                // turns into a null icon.
                byte[] outRgba = ChamberKit.TintBackground(rgba, t.width, t.height, r, g, b, 90);
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(outRgba[i * 4], outRgba[i * 4 + 1],
                        outRgba[i * 4 + 2], outRgba[i * 4 + 3]);
                // A fresh texture leaves the plain icon's texture unchanged.
                Texture2D tex = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(px); tex.Apply(false);
                Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 25f);
                s.name = "Chamber" + skill + "IconActive";
                return s;
            }
            catch (Exception e)
            {
                ChamberSkills.Log?.LogWarning("[Chamber skills] tinted icon '" + skill + "' failed: " + e.Message);
                return null;
            }
        }

        public static Sprite Load(string skill)
        {
            try
            {
                byte[] png = ChamberFiles.Read("Icons", "Chamber" + skill + ".png");
                if (png == null) return null;
                // LoadImage is looked up by reflection.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                // If the module type or its method can't be found, load is null and the method
                // returns null without throwing.
                Type conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                MethodInfo load = conv?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                // A PNG that fails to decode also gives null.
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, png })) return null;
                Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 25f);
                s.name = "Chamber" + skill + "Icon";
                return s;
            }
            catch (Exception e)
            {
                ChamberSkills.Log?.LogWarning("[Chamber skills] icon '" + skill + "' not loaded: " + e.Message);
                return null;
            }
        }
    }
}
