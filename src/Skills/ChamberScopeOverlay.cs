/*
 * Draws a full-screen scope texture while the local player's Tour De Force scope is on. Init loads
 * the PNG once, keeps one hidden persistent instance, and subscribes to scope and holster events
 * that set _on only for bodies with effective authority. OnGUI then stretches the texture across
 * the screen on repaint.
 */
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    // Scoped reticle overlay: ChamberScope.png from the Scope folder covers the
    // screen while the owner is scoped. No overlay file = no overlay.
    internal sealed class ChamberScopeOverlay : MonoBehaviour
    {
        private static ChamberScopeOverlay _instance;
        private Texture2D _scope;
        private bool _on;

        public static void Init(ManualLogSource log)
        {
            // A failed earlier Init leaves _instance unset, so a later call tries loading again.
            if (_instance) return;
            byte[] scope = ChamberFiles.Read("Scope", "ChamberScope.png");
            if (scope == null)
            {
                log.LogInfo("[Chamber skills] no scope overlay (ChamberScope.png)");
                return;
            }
            // A 2x2 placeholder; LoadImage replaces its size with the PNG's.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, scope))
            {
                log.LogWarning("[Chamber skills] scope overlay unreadable (ChamberScope.png)");
                return;
            }
            GameObject go = new GameObject("ChamberScopeOverlay");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _instance = go.AddComponent<ChamberScopeOverlay>();
            _instance._scope = tex;
            ChamberKitEvents.TourDeForceScopeChanged += (b, on) =>
            {
                if (b && b.hasEffectiveAuthority) _instance._on = on;
            };
            // Holstered unwinds scope state without a scope-false event.
            ChamberKitEvents.TourDeForceHolstered += b =>
            {
                if (b && b.hasEffectiveAuthority) _instance._on = false;
            };
            log.LogInfo("[Chamber skills] scope overlay loaded " + tex.width + "x" + tex.height);
        }

        private void OnGUI()
        {
            // Drawing only on Repaint keeps it to one draw per frame, not one per GUI event.
            if (!_on || !_scope || Event.current.type != EventType.Repaint) return;
            // Alpha blending lets the transparent parts of the image show the game.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _scope,
                ScaleMode.StretchToFill, true);
        }
    }
}
