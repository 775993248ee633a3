/*
 * Provides one-shot teleport visuals built at run time: a self-destroying gold particle burst, a
 * reused blink effect spawned through the effect manager, and a counted, timed hiding of a
 * character model. The particle and glass materials are built lazily from the kit's range-ring
 * source material and cached in static fields, so the first successful call builds the texture and
 * later calls reuse it. HideModel and the nested Unhide component work as a pair: HideModel raises
 * the model's invisibility count, and Unhide lowers it when its timer ends.
 */
using EntityStates.Merc;
using RoR2;
using UnityEngine;
namespace ChamberMod.Skills {
    /// <summary>
    /// Teleport effects: an upward gold particle burst, a Mercenary blink
    /// burst, and a timed hiding of the body model.
    /// </summary>
    public static class ChamberTeleportFx {
        public const float ArriveHiddenSeconds = 0.25f;

        /// <summary>
        /// Lives on the model object. It destroys itself after Left seconds, and that triggers
        /// OnDestroy, which undoes HideModel's increment.
        /// </summary>
        private sealed class Unhide : MonoBehaviour {
            public float Left;
            private void Update() {
                Left -= Time.deltaTime;
                if (Left <= 0f) Destroy(this);
            }
            private void OnDestroy() {
                var rend = GetComponent<CharacterModel>();
                // The > 0 guard keeps the count from going negative if something else has already
                // cleared it.
                if (rend && rend.invisibilityCount > 0) rend.invisibilityCount--;
            }
        }

        // Upward gold burst along a cone from the body's feet, gone after 1.5 s.
        public static void Burst(Vector3 corePosition, float height, float scale = 1f) {
            var material = GetMaterial();
            if (!material) return;
            var go = new GameObject("ChamberTeleportFx");
            // Moved down half the height so the cone starts at the feet rather than at the body
            // centre.
            go.transform.position = corePosition - Vector3.up * (height * 0.5f);
            // −90° about X turns the cone's forward axis straight up.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // A new particle system starts playing on its own, and Unity rejects some main-module
            // changes, such as duration, while it plays. It is therefore stopped and cleared
            // first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f * scale, 0.16f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(Gold, new Color(1f, 0.65f, 0.2f, 1f));
            // Negative gravity makes the particles drift upward.
            main.gravityModifier = -0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // At scale 1 the bursts emit 90 + 40 = 130 particles, under the 200 cap. Small scales
            // fall back to the minimums of 8 and 4.
            em.SetBursts(new[] {
                new ParticleSystem.Burst(0f, (short)Mathf.Max(8f, 90f * scale)),
                new ParticleSystem.Burst(0.1f, (short)Mathf.Max(4f, 40f * scale))
            });
            var shape = ps.shape;
            shape.angle = 8f;
            shape.radius = 0.45f * scale;
            shape.length = height;
            shape.shapeType = ParticleSystemShapeType.ConeVolume;
            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            // The longest particle life is 1 s after the last burst at 0.1 s, so 1.5 s outlasts
            // every particle.
            Object.Destroy(go, 1.5f);
        }

        // Hold the model invisible for the given time. Counted, not toggled,
        // so it composes with other invisibility.
        public static void HideModel(CharacterBody body, float seconds) {
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            var rend = model ? model.GetComponent<CharacterModel>() : null;
            if (!rend) return;
            // Each call adds its own Unhide, so overlapping hides each release exactly one count.
            rend.invisibilityCount++;
            rend.gameObject.AddComponent<Unhide>().Left = seconds;
        }

        // The Mercenary's own blink burst, reused.
        public static void MercBlink(Vector3 corePosition) {
            // Uses the Evis blink prefab, or the dash one if that is missing. With neither loaded,
            // nothing is shown.
            var fx = Evis.blinkPrefab ?? EvisDash.blinkPrefab;
            if (!fx) return;
            // The final false leaves the effect unsent to other clients.
            EffectManager.SpawnEffect(fx, new EffectData {
                origin = corePosition, rotation = Util.QuaternionSafeLookRotation(Vector3.up)
            }, false);
        }

        static readonly Color Gold = new Color(1f, 0.83f, 0.44f, 1f);
        static Material _glass;
        internal static Material Glass() {
            // Retried until the particle material exists. After that the copy is cached.
            if (!_glass && GetMaterial()) {
                // A faint, untextured copy of the particle material.
                _glass = new Material(_material) {
                    mainTexture = null, color = new Color(0.85f, 0.92f, 1f, 0.2f)
                };
                _glass.SetTexture("_EmissionMap", null);
                _glass.SetColor("_EmissionColor", new Color(0.15f, 0.15f, 0.2f));
            }
            return _glass;
        }
        internal static Material ParticleMaterial() => GetMaterial();
        static Material _material;
        static bool _materialTried;
        static Material GetMaterial() {
            if (_materialTried) return _material;
            var source = ChamberKitAssets.SourceMaterial("ChamberRangeRing");
            if (!source) return null;
            // Marked only once the source exists, so a missing source material is retried on the
            // next call.
            _materialTried = true;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++) {
                    // Distance from the texture centre in half-widths: about 0.04 at the middle
                    // pixels and past 1 in the corners, where alpha clamps to 0.
                    var d = new Vector2(x - 15.5f, y - 15.5f).magnitude / 16f;
                    var a = Mathf.Clamp01(1f - d);
                    // Squaring the falloff softens the edge: d = 0.5 gives an alpha of 0.25.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            tex.Apply();
            _material = new Material(source) { mainTexture = tex, color = Gold };
            _material.SetTexture("_EmissionMap", tex);
            // Emission at twice the gold colour keeps the particles bright.
            _material.SetColor("_EmissionColor", Gold * 2f);
            ChamberSkills.Log?.LogInfo(
                $"[Chamber skills] teleport particles use {source.shader.name}");
            return _material;
        }
    }
}
