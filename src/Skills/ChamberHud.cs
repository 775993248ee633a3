/*
 * Draws the kit's HUD feedback for the local player from static entry points. Init builds one
 * persistent host object and subscribes to the kit events, so equipping the rifle or placing an
 * anchor leads to Hint, which finds the matching skill icon and attaches a timed text label. Skill
 * code calls TooFar directly, and it throttles its own sound and burst. The host's OnGUI draws the
 * recall bar whenever other code sets RecallProgress to zero or more. Per-key hint counts live in
 * a static dictionary that is cleared at the start of every run.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>The kit's screen presence: a short gold hint above the skill icon the first times
    /// the scope and the recall anchor are used (3 times each per run), the "too far" feedback,
    /// and the recall progress bar drawn just below the screen centre.</summary>
    internal sealed class ChamberHud : MonoBehaviour
    {
        /// <summary>
        /// Lifetime of a hint label in unscaled seconds; the last HintFade seconds of it are the
        /// fade-out.
        /// </summary>
        const float HintSeconds = 3f;
        const float HintFade = 0.5f;
        const float TooFarRepeat = 0.4f;
        static readonly Color Gold = new Color(1f, 0.83f, 0.44f, 1f);

        static ChamberHud _instance;
        /// <summary>
        /// Unscaled time before which TooFar stays silent.
        /// </summary>
        static float _tooFarAt;

        public ChamberHud()
        { }

        internal static void Init()
        {
            // Guard so repeated calls keep one host and subscribe each handler once; the static
            // events would otherwise fire duplicate hints.
            if (_instance) return;
            var go = new GameObject("ChamberHud");
            // DontDestroyOnLoad together with HideAndDontSave keeps the host and its OnGUI alive
            // across stage loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _instance = go.AddComponent<ChamberHud>();

            Run.onRunStartGlobal += _ =>
            {
                Shown.Clear();
            };
            ChamberKitEvents.TourDeForceEquipped += b =>
            {
                if (Mine(b))
                    Hint("scope", "CHAMBER_HINT_SCOPE", b.skillLocator ? b.skillLocator.special : null);
            };
            ChamberKitEvents.AnchorPlaced += (b, _) =>
            {
                if (Mine(b))
                    Hint("recall", "CHAMBER_HINT_RECALL", b.skillLocator ? b.skillLocator.utility : null);
            };
        }

        /// <summary>
        /// Only the locally controlled player's body passes, so hints and feedback appear on the
        /// owning client alone, even though the events fire for every body.
        /// </summary>
        static bool Mine(CharacterBody? body) =>
            body && body.hasEffectiveAuthority && body.isPlayerControlled;

        static void Hint(string key, string token, GenericSkill? slot)
        {
            Shown.TryGetValue(key, out var shown);
            // A missing slot returns before anything is counted.
            if (shown >= HintsPerRun || !slot)
                return;

            SkillIcon? icon = null;
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<SkillIcon>())
                if (candidate && candidate.targetSkill == slot)
                {
                    icon = candidate;
                    break;
                }
            // If the HUD has no icon for this slot yet, the showing is not used up; the counter
            // rises only once a label will actually be attached.
            if (!icon)
                return;

            var after = Shown[key] = shown + 1;
            ChamberSkills.Log?.LogInfo(
                $"[Chamber hud] hint '{key}' {after}/{HintsPerRun} this run");

            // Removes a still-visible earlier hint so a repeat replaces it instead of stacking.
            var stale = icon.transform.Find("ChamberHint");
            if (stale) Destroy(stale.gameObject);

            var go = new GameObject("ChamberHint", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(icon.transform, false);

            // The label stretches across the icon's width, pivots at its own bottom edge, and sits
            // 16 units above the icon's top at 26 units tall.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 16f);
            rt.sizeDelta = new Vector2(0f, 26f);

            var text = go.AddComponent<HGTextMeshProUGUI>();
            if (icon.stockText)
            {
                text.font = icon.stockText.font;
                text.fontSharedMaterial = icon.stockText.fontSharedMaterial;
            }
            text.text = Language.GetString(token);
            text.color = Gold;
            text.alignment = TextAlignmentOptions.Bottom;
            text.enableWordWrapping = true;
            text.enableAutoSizing = true;
            text.fontSizeMin = 6f;
            text.fontSizeMax = 16f;
            // Keeps the label from catching clicks meant for the HUD.
            text.raycastTarget = false;
            go.AddComponent<HintTimer>();
        }

        internal static void TooFar(CharacterBody body, Ray aim, float range)
        {
            // Throttled on unscaled time: with TooFarRepeat at 0.4, a call at 10.0 s blocks any
            // further feedback until 10.4 s.
            if (!Mine(body) || Time.unscaledTime < _tooFarAt)
                return;
            _tooFarAt = Time.unscaledTime + TooFarRepeat;
            ChamberAudio.PlayAtBody("cannot_use_teleport", body);
            // The burst is drawn where the aim ray reaches the placement range, showing where the
            // limit lies.
            ChamberTeleportFx.Burst(aim.GetPoint(range), 0.6f, 0.35f);
        }

        /// <summary>
        /// A negative value hides the bar; other values are clamped to 0..1 when drawn.
        /// </summary>
        internal static float RecallProgress = -1f;

        static Texture2D? _bar;

        /// <summary>
        /// Builds the bar texture once and caches it. Each row's left and right edges shift one
        /// pixel right per row, giving a slanted bar with antialiased one-pixel edges. For row 0,
        /// left is 0.5 and right is 112.5, so pixel 0 gets alpha 0.5 (127).
        /// </summary>
        static Texture2D Bar()
        {
            if (_bar) return _bar;
            const int W = 128, H = 16;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            _bar = t;
            var px = new Color32[W * H];
            for (var y = 0; y < H; y++)
            {
                var cy = y + 0.5f;
                var left = H * cy / H;
                var right = W - H + H * cy / H;
                for (var x = 0; x < W; x++)
                {
                    float cx = x + 0.5f,
                        aa = Mathf.Clamp01(cx - left + 0.5f) * Mathf.Clamp01(right - cx + 0.5f);
                    px[y * W + x] = new Color32(255, 255, 255, (byte)(aa * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return _bar;
        }

        void OnGUI()
        {
            // Draws only on Repaint events, so layout passes do not draw a second time.
            if (Event.current.type != EventType.Repaint || RecallProgress < 0f)
                return;
            var sh = (float)Screen.height;
            // Sizes scale with screen height: at 1080 the bar is 75.6 wide and about 3.02 tall,
            // and its top sits 37.8 below the centre line.
            var bw = sh * 0.07f;
            var bh = Mathf.Max(2f, sh * 0.0028f);
            var p = Mathf.Clamp01(RecallProgress);
            var r = new Rect((Screen.width - bw) * 0.5f, (sh * 0.5f) + (sh * 0.035f), bw, bh);
            var saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(r, Bar());
            GUI.color = Gold;
            // The fill uses texture coordinates 0..p, so its slanted end is cropped from the same
            // texture rather than squeezed.
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, bw * p, bh), Bar(), new Rect(0f, 0f, p, 1f));
            GUI.color = saved;
        }

        static readonly Dictionary<string, int> Shown = new Dictionary<string, int>();

        const int HintsPerRun = 3;

        sealed class HintTimer : MonoBehaviour
        {
            float _age;
            TextMeshProUGUI _text;

            void Awake() => _text = GetComponent<TextMeshProUGUI>();

            void Update()
            {
                // Uses unscaled time so that pausing or slowed time does not stall the label.
                _age += Time.unscaledDeltaTime;
                if (_text)
                {
                    var color = _text.color;
                    // The label stays opaque until HintSeconds minus HintFade, then falls linearly
                    // to zero: at age 2.75 alpha is 0.5.
                    color.a = Mathf.Clamp01((HintSeconds - _age) / HintFade);
                    _text.color = color;
                }
                if (_age >= HintSeconds)
                    Destroy(gameObject);
            }
        }
    }
}
