using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>Prefabs that other code registers by name to replace the kit's placeholder
    /// visuals.</summary>
    public static class ChamberKitAssets
    {
        /// <summary>Slot: the Trademark trap model.</summary>
        public const string TrapPrefab = "ChamberTrap";

        /// <summary>Slot: the Rendezvous anchor.</summary>
        public const string AnchorPrefab = "ChamberAnchor";

        /// <summary>Slot: the range ring.</summary>
        public const string RangeRingPrefab = "ChamberRangeRing";

        /// <summary>Slot: the marker over the placed anchor.</summary>
        public const string AnchorMarkerPrefab = "ChamberAnchorMarker";

        /// <summary>Slot: the slow field's ground visual.</summary>
        public const string FieldPrefab = "ChamberSlowFieldVisual";

        /// <summary>
        /// One prefab per name; a later registration under the same name replaces the earlier one.
        /// </summary>
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Register(string name, GameObject prefab)
        {
            // Empty names and destroyed or null prefabs are ignored silently, leaving the
            // placeholder in place.
            if (!string.IsNullOrEmpty(name) && prefab)
                Prefabs[name] = prefab;
        }

        /// <summary>The registered prefab's first renderer material, or null.</summary>
        internal static Material? SourceMaterial(string name) =>
            Prefabs.TryGetValue(name, out var p) && p
                ? p.GetComponentInChildren<Renderer>(true)?.sharedMaterial
                : null;

        /// <summary>Instantiates a registered prefab or a recognizable placeholder at the given
        /// position and heading.</summary>
        internal static GameObject Spawn(
            string name,
            Vector3 position,
            Quaternion rotation,
            Vector3 fallbackScale,
            PrimitiveType fallbackShape,
            Color fallbackColor)
        {
            if (Prefabs.TryGetValue(name, out var prefab) && prefab)
            {
                // The prefab's own local rotation is applied after the heading, so art authored
                // with a tilt keeps it.
                return GameObject.Instantiate(prefab, position, rotation * prefab.transform.localRotation);
            }
            {
                var go = GameObject.CreatePrimitive(fallbackShape);
                // The "(placeholder)" suffix is what the field view checks to tell placeholders
                // from registered art.
                go.name = name + "(placeholder)";
                var col = go.GetComponent<Collider>();
                // Collider removed so the placeholder never blocks movement, shots or ground
                // traces.
                if (col) GameObject.Destroy(col);
                go.transform.SetPositionAndRotation(position, rotation);
                go.transform.localScale = fallbackScale;
                var r = go.GetComponent<Renderer>();
                // Setting .material makes a per-object copy, so the tint does not leak into the
                // shared primitive material.
                if (r) r.material.color = fallbackColor;
                return go;
            }
        }
    }
}
