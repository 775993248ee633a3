/*
 * Applies Tour De Force on a Chamber body and hooks the server events around it. ChamberTdfKit
 * advances its TdfLogic each physics step and turns the returned actions into a primary-slot
 * override, a scope and a holster that empties the special's stock. The scope is a Railgunner
 * overlay with its graphics hidden, a camera override and a hidden model. The kit also keeps the
 * mark buff on struck targets and, for the local player, a bar showing the idle time left.
 * ChamberServerHooks subscribes once to death and body-start events: a Chamber's Special-sourced
 * kill on another team spawns a slow field on the ground below the victim, and a Chamber's master
 * gets one permanent Deadeye.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ChamberMod.Skills
{
    // Chamber's Tour De Force on the body: every decision lives in TdfLogic; this
    // class applies the returned action (primary override, scope, holster), marks
    // struck targets and draws the idle-time bar over the special skill icon.
    //
    // Scope: the game's own Railgunner scope overlay is added with its graphics
    // hidden, and the camera eases to the Railgunner scope parameters (or a plain
    // narrower field of view when those are missing).
    public sealed class ChamberTdfKit : MonoBehaviour
    {
        /// <summary>
        /// Equip, ammo, scope and idle state; FixedUpdate advances it by the fixed step and runs
        /// OnHolstered when it reports a holster, and Update reads IdleLeft for the bar.
        /// </summary>
        public readonly TdfLogic Logic = new TdfLogic();

        /// <summary>
        /// Bodies whose mark buff was set, kept without duplicates so a holster or destroy can zero
        /// each one's stack; destroyed bodies stay listed but fail the null check in ClearMarks.
        /// </summary>
        private readonly List<CharacterBody> _marked = new List<CharacterBody>();

        // scope
        private CameraTargetParams.CameraParamsOverrideHandle _scopeHandle;
        /// <summary>
        /// SetScope returns early when asked for the state it already has, so a second off call,
        /// such as holster followed by destroy, does nothing.
        /// </summary>
        private bool _scopeActive;
        /// <summary>
        /// Static and shared by every kit; while it is null, Mark and ClearMarks still keep the
        /// list but set no stacks.
        /// </summary>
        internal static BuffDef MarkBuff;

        // idle-time bar just above the special skill icon's top edge
        private GameObject _idleBar;
        private RectTransform _idleFill;

        // the game's own Railgunner scope, located once
        private static EntityStates.Railgunner.Scope.BaseScopeState _rail;
        /// <summary>
        /// Static alongside _rail, so the lookup runs at most once per process even when it fails;
        /// a missing scope is logged once and every later call returns null.
        /// </summary>
        private static bool _railTried;
        private RoR2.HudOverlay.OverlayController _railOverlay;
        private RoR2.UI.CrosshairUtils.OverrideRequest _railCrosshair;

        private void FixedUpdate()
        {
            // By the time Tick returns Holster, the logic has already cleared its own state; this
            // call only undoes the effects on the body.
            if (Logic.Tick(Time.fixedDeltaTime) == TdfAction.Holster) OnHolstered();
        }

        internal void Mark(CharacterBody victim, int streak)
        {
            if (!victim) return;
            // The stack count is overwritten, not added to, so it always equals the latest streak
            // passed in; e.g. a third chained weak-point hit sets 3 stacks.
            if (!_marked.Contains(victim)) _marked.Add(victim);
            // the mark buff's stack count carries the streak (server only)
            if (NetworkServer.active && MarkBuff) victim.SetBuffCount(MarkBuff.buffIndex, streak);
        }

        private void ClearMarks()
        {
            foreach (var b in _marked)
                if (b && NetworkServer.active && MarkBuff) b.SetBuffCount(MarkBuff.buffIndex, 0);
            _marked.Clear();
        }

        private void Update()
        {
            var body = GetComponent<CharacterBody>();
            bool show = Logic.Equipped && body && body.hasEffectiveAuthority;
            // When no matching skill icon exists yet, BuildIdleBar leaves _idleBar null, so the
            // search repeats on the next frame until the HUD is up.
            if (show && !_idleBar) BuildIdleBar(body);
            if (_idleBar)
            {
                _idleBar.SetActive(show);
                // The width follows IdleLeft over the 10 s idle time: with 7.5 s left, the fill
                // spans 0.75 of the bar, and a shot refills it.
                if (show && _idleFill)
                    _idleFill.anchorMax = new Vector2(Logic.IdleLeft / ChamberKit.TdfIdleHolster, 1f);
            }
        }

        // Strip along the top edge of the special skill icon, sitting just above it.
        private void BuildIdleBar(CharacterBody body)
        {
            var special = body.skillLocator ? body.skillLocator.special : null;
            RoR2.UI.SkillIcon icon = null;
            foreach (var ic in UnityEngine.Object.FindObjectsOfType<RoR2.UI.SkillIcon>())
                if (ic && ic.targetSkill == special) { icon = ic; break; }
            if (!icon) return;
            _idleBar = new GameObject("ChamberTdfIdleBar", typeof(RectTransform), typeof(Image));
            var bg = (RectTransform)_idleBar.transform;
            bg.SetParent(icon.transform, false);
            // Anchored across the icon's top edge with a bottom pivot, the strip takes the icon's
            // full width and is 7 units tall.
            bg.anchorMin = new Vector2(0f, 1f);
            bg.anchorMax = new Vector2(1f, 1f);
            bg.pivot = new Vector2(0.5f, 0f);
            // a small gap above the icon
            bg.anchoredPosition = new Vector2(0f, 6f);
            bg.sizeDelta = new Vector2(0f, 7f);
            _idleBar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            _idleFill = (RectTransform)fill.transform;
            _idleFill.SetParent(bg, false);
            // The fill starts stretched over the whole background; Update then moves only its
            // right anchor, so it shrinks toward the left.
            _idleFill.anchorMin = Vector2.zero;
            _idleFill.anchorMax = Vector2.one;
            _idleFill.offsetMin = Vector2.zero;
            _idleFill.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = new Color(1f, 0.83f, 0.44f, 0.95f);
        }

        public void ApplyAction(TdfAction action)
        {
            var locator = GetComponent<SkillLocator>();
            switch (action)
            {
                // The override is keyed by this component as source with Replacement priority;
                // OnHolstered must unset the same pair, or the primary stays on the Tour De Force
                // shot.
                case TdfAction.Equip:
                    // the primary slot fires the Tour De Force shot while equipped
                    if (locator && locator.primary && ChamberKitSkills.TdfShot)
                        locator.primary.SetSkillOverride(this, ChamberKitSkills.TdfShot, GenericSkill.SkillOverridePriority.Replacement);
                    ChamberSkills.Log?.LogInfo("[Chamber skills] Tour De Force equipped, 5 shots");
                    ChamberKitEvents.RaiseEquipped(GetComponent<CharacterBody>());
                    break;
                case TdfAction.ScopeOn: SetScope(true); break;
                case TdfAction.ScopeOff: SetScope(false); break;
                case TdfAction.Holster: OnHolstered(); break;
            }
        }

        private void OnHolstered()
        {
            // The scope is turned off first, which restores the camera and the model's visibility
            // before the primary is given back.
            SetScope(false);
            ClearMarks();
            var locator = GetComponent<SkillLocator>();
            if (locator && locator.primary && ChamberKitSkills.TdfShot)
                locator.primary.UnsetSkillOverride(this, ChamberKitSkills.TdfShot, GenericSkill.SkillOverridePriority.Replacement);
            // the special goes on cooldown: stock emptied, recharge restarted
            int stock = locator && locator.special ? locator.special.stock : -1;
            if (locator && locator.special)
            {
                // With stock zeroed and the stopwatch restarted, the full special cooldown runs
                // from this moment, however many charges went unused; the stock read above is kept
                // only for the log.
                locator.special.stock = 0;
                locator.special.rechargeStopwatch = 0f;
            }
            ChamberSkills.Log?.LogInfo(
                $"[Chamber skills] Tour De Force holstered: {Logic.HolsterReason} (special stock {stock} -> 0, " +
                $"max {(locator && locator.special ? locator.special.maxStock : -1)}, " +
                $"cooldown {(locator && locator.special ? locator.special.cooldownRemaining : -1f):0.0} s left)");
            ChamberKitEvents.RaiseHolstered(GetComponent<CharacterBody>());
        }

        // the game's Railgunner scope state, located once; null without its overlay
        internal static EntityStates.Railgunner.Scope.BaseScopeState RailScope()
        {
            // A state instance is built here only to read its overlay prefab and camera params.
            if (!_railTried)
            {
                _railTried = true;
                try { _rail = RoR2.EntityStateCatalog.InstantiateState(typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy))
                        as EntityStates.Railgunner.Scope.BaseScopeState; }
                catch (Exception e) { ChamberSkills.Log?.LogWarning("[Chamber skills] Railgunner scope unavailable: " + e.Message); }
                ChamberSkills.Log?.LogInfo("[Chamber skills] Railgunner scope: overlay "
                    + ((_rail != null && _rail.scopeOverlayPrefab) ? _rail.scopeOverlayPrefab.name : "none")
                    + ", camera " + ((_rail != null && _rail.cameraParams) ? _rail.cameraParams.name : "none"));
            }
            // A state without an overlay prefab counts as missing, so its camera params go unused
            // and SetScope falls back to WithFov.
            return _rail != null && _rail.scopeOverlayPrefab ? _rail : null;
        }

        private static void HideGraphics(GameObject instance)
        {
            if (!instance) return;
            foreach (var g in instance.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.enabled = false;
        }

        private void SetScope(bool on)
        {
            if (on == _scopeActive) return;
            var rail = RailScope();
            if (on && rail != null)
            {
                // the overlay manager clones the scope prefab onto this body; its
                // graphics are hidden on every instance, present and to come
                _railOverlay = RoR2.HudOverlay.HudOverlayManager.AddOverlay(gameObject,
                    new RoR2.HudOverlay.OverlayCreationParams { prefab = rail.scopeOverlayPrefab, childLocatorEntry = "ScopeContainer" });
                // The handler hides instances the manager adds later; the loop below covers those
                // created before it was attached.
                _railOverlay.onInstanceAdded += (c, instance) => HideGraphics(instance);
                foreach (var inst in _railOverlay.instancesList) HideGraphics(inst);
            }
            else if (!on)
            {
                if (_railOverlay != null) { RoR2.HudOverlay.HudOverlayManager.RemoveOverlay(_railOverlay); _railOverlay = null; }
                _railCrosshair?.Dispose();
                _railCrosshair = null;
            }
            var camParams = GetComponent<CameraTargetParams>();
            // Without camera params, the scope is recorded as off and the camera and model are
            // left unchanged.
            if (!camParams || !camParams.cameraParams) { _scopeActive = false; return; }
            if (on)
            {
                // Railgunner's own camera data when it is present, or else this body's current
                // data with a 24 degree field of view.
                var data = rail != null && rail.cameraParams ? rail.cameraParams.data
                                                             : WithFov(camParams.cameraParams.data, ChamberKit.TdfScopeFov);
                // Priority 0.5 with a 0.2 s blend; the handle is kept so scope off can remove this
                // same override with the same blend.
                _scopeHandle = camParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = data,
                    priority = 0.5f
                }, 0.2f);
            }
            else
            {
                camParams.RemoveParamsOverride(_scopeHandle, 0.2f);
            }
            _scopeActive = on;
            var body = GetComponent<CharacterBody>();
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // the model is hidden while scoped
            var chamberModel = model ? model.GetComponent<CharacterModel>() : null;
            // Counting up and down lets other hiders share the model's invisibility; the clamp
            // stops an unmatched off call from going below zero.
            if (chamberModel) chamberModel.invisibilityCount = Mathf.Max(0, chamberModel.invisibilityCount + (on ? 1 : -1));
            ChamberKitEvents.RaiseScope(body, on);
        }

        // The fov member's value and alpha are public fields, set through reflection
        // on a boxed copy of the camera data.
        private static CharacterCameraParamsData WithFov(CharacterCameraParamsData data, float fov)
        {
            try
            {
                // The data is a struct, so reflection writes into a boxed copy that is unboxed on
                // return; the fov member p is boxed the same way and written back into the box.
                object box = data;
                var t = typeof(CharacterCameraParamsData);
                var field = t.GetField("fov");
                object p = field.GetValue(box);
                p.GetType().GetField("value").SetValue(p, fov);
                p.GetType().GetField("alpha").SetValue(p, 1f);
                field.SetValue(box, p);
                return (CharacterCameraParamsData)box;
            }
            catch (Exception e)
            {
                ChamberSkills.Log?.LogWarning("[Chamber skills] scope fov not set: " + e.Message);
                // On any reflection failure, the data comes back unchanged, so the scope keeps the
                // normal field of view.
                return data;
            }
        }

        private void OnDestroy()
        {
            ClearMarks();
            if (_idleBar) UnityEngine.Object.Destroy(_idleBar);
            // Read before Reset clears Equipped, so the holstered event fires only for a kit
            // destroyed while equipped.
            bool wasEquipped = Logic.Equipped;
            Logic.Reset();
            // After Reset, this still turns off an active scope, removing the overlay, the camera
            // override and the model's invisibility count.
            SetScope(false);
            if (wasEquipped) ChamberKitEvents.RaiseHolstered(GetComponent<CharacterBody>());
        }
    }

    // Server-side hooks: the Tour De Force kill field and the starting Deadeye.
    internal static class ChamberServerHooks
    {
        private static bool _hooked;

        public static void Hook()
        {
            // The flag stops repeated Hook calls from subscribing the handlers twice, and stops
            // Unhook from removing what was never added.
            if (_hooked) return;
            _hooked = true;
            GlobalEventManager.onDeathProcServer += OnDeath;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        public static void Unhook()
        {
            if (!_hooked) return;
            _hooked = false;
            GlobalEventManager.onDeathProcServer -= OnDeath;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
        }

        private static void OnDeath(DamageReport report)
        {
            try
            {
                if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody) return;
                if (!ChamberNet.IsChamber(report.attackerBody)) return;
                var info = report.damageInfo;
                if (info == null || info.damageType.damageSource != DamageSource.Special) return; // only the TDF finisher
                // A kill on the attacker's own team spawns no field.
                if (report.attackerTeamIndex == report.victimTeamIndex) return;
                ChamberSkills.Log?.LogInfo($"[Chamber skills] Tour De Force kill field at {report.victimBody.corePosition}");
                var at = report.victimBody.corePosition;
                // The field sits on the first world-layer surface within 300 units below the
                // victim's core, or at the core itself when the ray hits nothing, e.g. for a kill
                // over a pit.
                if (Physics.Raycast(at, Vector3.down, out var hit, 300f, LayerIndex.world.mask)) at = hit.point;
                ChamberSlowField.Spawn(report.attackerBody, at);
            }
            catch (Exception e) { ChamberSkills.Log?.LogWarning("[Chamber skills] kill-field hook: " + e.Message); }
        }

        /// <summary>
        /// A marker on the master's object, which outlives each body, so the Deadeye is given once
        /// per master across respawns.
        /// </summary>
        private sealed class StarterGranted : MonoBehaviour { }

        private static void OnBodyStart(CharacterBody body)
        {
            try
            {
                var master = body && body.GetComponent<ChamberBodyTag>() ? body.master : null;
                if (!master || !master.inventory) return;
                bool already = master.GetComponent<StarterGranted>() != null;
                // Enabled and the Chamber check are passed as true, with the body tag above
                // standing for the latter, so this reduces to running on the server and not yet
                // granted.
                if (!ChamberKit.ShouldGrantStarterItem(true, NetworkServer.active, true, already)) return;
                var deadeye = ItemCatalog.FindItemIndex("Deadeye");
                if (deadeye == ItemIndex.None)
                {
                    // No marker is added on this path, so the grant is tried again at the next
                    // body start.
                    ChamberSkills.Log?.LogWarning("[Chamber skills] starter Deadeye: item 'Deadeye' is not in the catalog (Headshot not loaded?)");
                    return;
                }
                // The marker goes on before the item is given, so a grant that throws is not
                // retried.
                master.gameObject.AddComponent<StarterGranted>();
                master.inventory.GiveItemPermanent(deadeye, 1);
                ChamberSkills.Log?.LogInfo("[Chamber skills] gave the starting Deadeye");
            }
            catch (Exception e) { ChamberSkills.Log?.LogWarning("[Chamber skills] starter item: " + e.Message); }
        }
    }
}
