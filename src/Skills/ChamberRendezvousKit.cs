using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>Per-player Rendezvous state: a reserved anchor (the spot the body was standing on
    /// at cast), the placed anchor's world objects (ground object, range ring and marker), and
    /// the countdown logic.</summary>
    public sealed class ChamberRendezvousKit : MonoBehaviour
    {
        public readonly RendezvousLogic Logic = new RendezvousLogic();
        private Vector3 _anchor;
        private GameObject _anchorObject;
        private GameObject _ringObject;
        private GameObject _markerObject;
        private bool _iconOverridden;
        public Vector3 AnchorPosition { get { return _anchor; } }

        private void FixedUpdate()
        {
            Logic.Tick(Time.fixedDeltaTime);
            // The ring shows only while the logic holds an anchor, so it hides when the countdown
            // ends.
            if (_ringObject) _ringObject.SetActive(Logic.HasAnchor);

            // Crossing the range edge plays the in/out cue on the body with authority.
            CharacterBody body = GetComponent<CharacterBody>();
            // The cue plays only for the body's authority, so each edge crossing sounds once and
            // not once per peer.
            if (body && body.hasEffectiveAuthority && Logic.HasAnchor)
            {
                Vector3 feet = body.footPosition;
                // Distance ignores height, so standing above or below the anchor does not change
                // the in/out state.
                int edge = Logic.RangeEdge(ChamberKit.FlatDistance(_anchor.x - feet.x, _anchor.z - feet.z));
                // A positive edge means the body stepped inside the range, a negative one that it
                // left; 0 means no crossing this tick.
                // The active icon follows the same crossing: off out of range, back on in range.
                if (edge != 0)
                {
                    ChamberAudio.PlayAtBody(edge > 0 ? "in_range_teleport" : "out_range_teleport", body);
                    SetIconOverride(Logic.ShowActiveIcon);
                }
            }
        }

        /// <summary>Reserve only: remember the anchor spot.</summary>
        public void ReserveAnchor(Vector3 feet)
        {
            // Only the position is stored; no objects are spawned and the icon is unchanged.
            _anchor = feet;
        }

        /// <summary>Anchor is live now: ground object, direction marker, ring, icon swap.</summary>
        public void PlaceAnchor(Vector3 feet)
        {
            _anchor = feet;
            // The icon is kept because it is switched on again just below; a reset here would
            // unset and reset the override.
            Clear(resetIcon: false);
            _anchorObject = ChamberKitAssets.Spawn("ChamberAnchor", feet, Quaternion.identity, new Vector3(0.5f, 1f, 0.5f), PrimitiveType.Cylinder, new Color(1f, 0.83f, 0.44f));
            _markerObject = ChamberKitAssets.Spawn("ChamberAnchorMarker", feet, Quaternion.identity, Vector3.zero, PrimitiveType.Quad, Color.clear);
            _markerObject.transform.localScale = Vector3.one * 1.6f;
            // 243 is twice the 121.5 wall radius, so the fallback disc matches the ring's size.
            float diameter = 243f;
            // Falls back to a flat disc when no wall ring is built.
            _ringObject = ChamberFieldFx.Wall(ChamberKitAssets.SourceMaterial("ChamberRangeRing"), feet, ChamberKit.AnchorRange, 2.5f, new Color(1f, 0.83f, 0.44f, 0.45f))
                ?? ChamberKitAssets.Spawn("ChamberRangeRing", feet, Quaternion.identity, new Vector3(diameter, 0.05f, diameter), PrimitiveType.Cylinder, new Color(1f, 0.83f, 0.44f, 0.25f));
            SetIconOverride(true);
        }

        /// <summary>Drop the placed anchor's objects; resetIcon also undoes the icon swap.</summary>
        public void Clear(bool resetIcon = true)
        {
            if (_anchorObject) Destroy(_anchorObject);
            if (_ringObject) Destroy(_ringObject);
            if (_markerObject) Destroy(_markerObject);
            if (resetIcon) SetIconOverride(false);
        }

        /// <summary>Death/scene clear: drop the anchor without teleporting.</summary>
        public void ClearWithoutTeleport()
        {
            // Read before Reset, so the cleared event fires only if an anchor was really held.
            bool held = Logic.HasAnchor;
            Logic.Reset();
            Clear();
            if (held) ChamberKitEvents.RaiseAnchorCleared(GetComponent<CharacterBody>());
        }

        /// <summary>Swap the utility icon while an anchor is held and in range (Forgive's trick).</summary>
        public void SetIconOverride(bool on)
        {
            SkillLocator locator = GetComponent<SkillLocator>();
            SkillDef active = ChamberKitSkills.RendezvousActive;
            // The stored flag makes repeat calls no-ops, so the override is never set twice or
            // unset when it was never set.
            if (!locator || !locator.utility || !active || on == _iconOverridden) return;
            if (on) locator.utility.SetSkillOverride(this, active, GenericSkill.SkillOverridePriority.Contextual);
            else locator.utility.UnsetSkillOverride(this, active, GenericSkill.SkillOverridePriority.Contextual);
            _iconOverridden = on;
        }

        /// <summary>Announce the placed anchor.</summary>
        public void ReportPlaced(Vector3 feet)
        {
            ChamberKitEvents.RaiseAnchorPlaced(GetComponent<CharacterBody>(), feet);
        }

        private void OnDestroy()
        {
            // Also undoes the icon override so the skill slot does not keep the active icon after
            // this component goes.
            Clear();
        }
    }
}
