/*
 * Draws a fading beam between two points as two camera-facing line renderers on one object: a
 * tiled wave line, and a thinner, softer glow line on a child. Spawn builds both lines from shared
 * template materials that Template creates once, and each tracer gets its own copies of those
 * materials. Every frame Update advances the age, and Apply turns the fraction of life used into
 * an alpha ramp and a width growth, then writes them to both lines and materials. When the life
 * runs out, the materials and the object are destroyed. Mini reuses Spawn with smaller scales and
 * a gold palette.
 */
using UnityEngine;
namespace ChamberMod.Skills {
    internal class ChamberTdfTracer : MonoBehaviour {
        /// <summary>
        /// Base width before the width scale and the growth factor in Apply. Mini gives 0.45 × 0.12
        /// = 0.054.
        /// </summary>
        private static readonly float Width = 0.45000002f;
        private const float Life = 1.2f;
        /// <summary>
        /// Distance along the line covered by one repeat of the wave texture.
        /// </summary>
        private static readonly float TileLength = 7.5f;
        /// <summary>
        /// Fraction of the life spent fading in. The rest fades out linearly.
        /// </summary>
        private const float RampFraction = 0.2f;
        private const float GrowFraction = 0.226f;
        private const float GrowEnd = 2.5f;
        private const float GlowWidthRatio = 0.45f;
        private static readonly Color GlowColor = new Color(0.65f, 0.44f, 1f, 0.55f);
        private static readonly Color GlowEmission = new Color(0.75f, 0.35f, 1.6f);
        private static readonly Color WaveColor = new Color(1f, 0.35f, 0.55f);
        private static readonly Color WaveEmission = new Color(2.2f, 0.35f, 0.8f);
        /// <summary>
        /// Shared by all tracers and built once by Template. Each tracer copies them rather than
        /// editing them.
        /// </summary>
        private static Material _template, _glowTemplate;
        /// <summary>
        /// Set only once a source material is found. A missing source material is therefore
        /// retried, but a missing texture is not.
        /// </summary>
        private static bool _tried;
        private LineRenderer _wave, _glow;
        private Material _waveMaterial, _glowMaterial;
        /// <summary>
        /// Instance values that Spawn overrides, and that Mini overrides for the colours. _age
        /// counts seconds since creation.
        /// </summary>
        private float _width = Width, _life = Life, _age;
        private Color _glowColor = GlowColor, _glowEmission = GlowEmission, _waveColor = WaveColor, _waveEmission = WaveEmission;
        private static readonly float MiniWidth = 0.12f;
        private const float MiniLife = 0.5f;
        private static readonly Color MiniGlowColor = new Color(1f, 0.78f, 0.3f, 0.55f);
        private static readonly Color MiniGlowEmission = new Color(1.6f, 1.05f, 0.2f);
        private static readonly Color MiniWaveColor = new Color(1f, 0.85f, 0.45f);
        private static readonly Color MiniWaveEmission = new Color(2.2f, 1.6f, 0.45f);
        // A thin, short-lived gold tracer from the hand (or the fallback
        // point when there is no hand) to the impact.
        public static void Mini(Transform hand, Vector3 fallback, Vector3 end) {
            // Spawn has already applied the default colours, so the gold palette is written over
            // them and Apply(0f) pushes it to the materials at once. The life becomes 1.2 × 0.5 =
            // 0.6 s.
            var tracer = Spawn(hand ? hand.position : fallback, end, MiniWidth, MiniLife);
            if (tracer) {
                tracer._glowColor = MiniGlowColor;
                tracer._glowEmission = MiniGlowEmission;
                tracer._waveColor = MiniWaveColor;
                tracer._waveEmission = MiniWaveEmission;
                tracer.Apply(0f);
            }
        }
        public static ChamberTdfTracer Spawn(Vector3 start, Vector3 end, float widthScale = 1f, float lifeScale = 1f) {
            var material = Template();
            // Template fills both templates together. If either is missing there is no tracer and
            // the result is null, which callers must check.
            if (!material || !_glowTemplate) return null;
            var go = new GameObject("ChamberTdfTracer");

            // How many textures end to end the distance covers (2 tiles at
            // 15 m), never fewer than one.
            float tiles = Mathf.Max(1f, Vector3.Distance(start, end) / TileLength);

            // The tracer scales its own width and life. Two lines: the white
            // wave, and the soft, thinner glow on a child object.
            var tracer = go.AddComponent<ChamberTdfTracer>();
            tracer._width = Width * widthScale;
            tracer._life = Life * lifeScale;
            // The wave sits on the root object and the glow on a child, because a GameObject can
            // hold only one renderer.
            tracer._wave = Line(go, "Wave", start, end, material, tiles, out tracer._waveMaterial);
            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(go.transform, false);
            tracer._glow = Line(glowGo, "Glow", start, end, _glowTemplate, tiles, out tracer._glowMaterial);
            // At t = 0 both alpha and width are zero, so the line starts invisible and ramps in.
            tracer.Apply(0f);
            return tracer;
        }
        private static LineRenderer Line(GameObject go, string name, Vector3 start, Vector3 end,
                Material template, float tiles, out Material material) {
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
            // Stretch maps the texture once over the whole line. The mainTextureScale set below
            // then repeats it tiles times.
            lr.textureMode = LineTextureMode.Stretch;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // A per-line copy, so colour changes in Apply touch only this tracer. Update destroys
            // it explicitly, because materials created this way are not freed with the GameObject.
            material = new Material(template) {
                name = "ChamberTdfTracer" + name,
                mainTextureScale = new Vector2(tiles, 1f)
            };
            lr.sharedMaterial = material;
            return lr;
        }
        private void Update() {
            _age += Time.deltaTime;
            if (_age >= _life) {
                Destroy(_waveMaterial);
                Destroy(_glowMaterial);
                Destroy(gameObject);
                return;
            }
            // t runs from 0 to 1 over the life.
            Apply(_age / _life);
        }
        private void Apply(float t) {
            // Example: at t = 0.1, alpha is 0.1 / 0.2 = 0.5. At t = 0.6 it is 1 − 0.4 / 0.8 = 0.5.
            // It reaches 0 at t = 1.
            float alpha = t < RampFraction
                ? t / RampFraction
                : 1f - (t - RampFraction) / (1f - RampFraction);

            // The width grows to full over the first 22.6% of the life, then
            // on to 2.5x by the end; the glow follows at 45% of the wave width.
            float grow = t < GrowFraction
                ? t / GrowFraction
                : 1f + (GrowEnd - 1f) * (t - GrowFraction) / (1f - GrowFraction);
            // Example: at t = 0.613, grow is 1 + 1.5 × 0.387 / 0.774 = 1.75, so the default wave
            // is 0.45 × 1.75 ≈ 0.79 wide.
            _wave.widthMultiplier = _width * grow;
            _glow.widthMultiplier = _width * GlowWidthRatio * grow;

            Set(_waveMaterial, _waveColor, _waveEmission, alpha);
            // The glow colour's own alpha caps its opacity, at 0.55 at the peak for either
            // palette.
            Set(_glowMaterial, _glowColor, _glowEmission, alpha * _glowColor.a);
        }
        private static void Set(Material m, Color color, Color emission, float alpha) {
            m.color = new Color(color.r, color.g, color.b, alpha);
            // Emission is scaled by the same alpha, so the light fades with the colour instead of
            // staying bright on a transparent line.
            m.SetColor("_EmissionColor", emission * alpha);
        }

        // An emissive copy of the kit's source material with the given texture.
        private static Material Emissive(Material source, Texture2D tex) {
            var m = new Material(source) { mainTexture = tex };
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", tex);
            return m;
        }
        private static Material Template() {
            // Returns the cached result, which stays null if the texture failed to load.
            if (_tried) return _template;
            var source = ChamberKitAssets.SourceMaterial("ChamberRangeRing");
            // Not marked as tried here, so a later call can still succeed once the kit's material
            // is available.
            if (!source) return null;
            _tried = true;
            var bytes = ChamberFiles.Read("Fx", "ChamberTdfTracer.png");
            // The 2×2 size is a placeholder. LoadImage resizes the texture to the PNG's
            // dimensions.
            var file = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (bytes == null || !ImageConversion.LoadImage(file, bytes)) {
                ChamberSkills.Log?.LogWarning("[Chamber skills] no Tour De Force tracer texture " +
                        "(ChamberTdfTracer.png); keeping no tracer");
                return null;
            }
            // The PNG's red channel becomes the alpha of a pure white texture.
            var pixels = file.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) {
                var a = pixels[i].r;
                // White RGB lets the material colour alone tint the line. Only the shape comes
                // from the file.
                pixels[i] = new Color32(255, 255, 255, a);
            }
            var tick = new Texture2D(file.width, file.height, TextureFormat.RGBA32, false);
            tick.wrapMode = TextureWrapMode.Repeat;       // tiled along the distance
            tick.SetPixels32(pixels);
            tick.Apply();
            // The decoded file is only an intermediate. The template keeps the repacked copy.
            Object.Destroy(file);
            _template = Emissive(source, tick);

            // The glow line: a soft bell-shaped cross-section, the same at
            // every point along the line.
            const int h = 64;
            var gt = new Texture2D(4, h, TextureFormat.RGBA32, false);
            // Clamp suits a texture that is constant along its length, because tiling would change
            // nothing there.
            gt.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++) {
                float u = (y + 0.5f) / h - 0.5f;   // -0.5 .. 0.5 across the line
                // Gaussian falloff: about 255 at the centre, while at the outer rows, where u ≈
                // ±0.49, exp(−0.242 / 0.0512) ≈ 0.009 gives an alpha near 2.
                byte a = (byte)(255 * Mathf.Exp(-(u * u) / 0.0512f));
                for (int x = 0; x < gt.width; x++)
                    gt.SetPixel(x, y, new Color32(255, 255, 255, a));
            }
            gt.Apply();
            _glowTemplate = Emissive(source, gt);
            ChamberSkills.Log?.LogInfo($"[Chamber skills] Tour De Force tracer {tick.width}x{tick.height} " +
                                       $"on {source.shader.name}");
            return _template;
        }
    }
}
