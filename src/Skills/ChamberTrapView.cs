/*
 * Keeps client-side display objects for traps, keyed by the trap id from the host events. Spawn
 * replaces any view with the same id and builds the object turned to the flattened facing. It
 * attaches an animated visual unless the asset came back as a placeholder. SetPhase forwards phase
 * and target to that visual, and Remove hides the object and destroys it after a delay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChamberMod.Skills
{
    public sealed class ChamberTrapView : MonoBehaviour
    {
        private static readonly Dictionary<int, ChamberTrapView> ById = new Dictionary<int, ChamberTrapView>();
        private ChamberTrapVisual _look;
        private float _age;

        internal static void Spawn(int id, Vector3 position, Vector3 facing)
        {
            Remove(id, 0f);
            // Views that Unity has already destroyed are swept from the map only once it holds
            // more than 64 entries.
            if (ById.Count > 64)
            {
                var stale = new List<int>();
                foreach (var pair in ById) if (!pair.Value) stale.Add(pair.Key);
                foreach (int key in stale) ById.Remove(key);
            }
            facing.y = 0f;
            // With the facing flattened, a near-zero vector falls back to identity, and the model
            // is turned a further 90 degrees about its up axis.
            Quaternion rot = (facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity) * Quaternion.Euler(0f, 90f, 0f);
            GameObject go = ChamberKitAssets.Spawn("ChamberTrap", position, rot, new Vector3(0.6f, 0.15f, 0.6f), PrimitiveType.Cylinder, new Color(0.20f, 0.90f, 0.80f));
            ChamberTrapView view = go.AddComponent<ChamberTrapView>();
            if (!go.name.EndsWith("(placeholder)", StringComparison.Ordinal))
            {
                go.transform.localScale *= ChamberKitConfig.TrapScale != null ? ChamberKitConfig.TrapScale.Value : 3f;
                view._look = go.AddComponent<ChamberTrapVisual>();
            }
            ById[id] = view;
        }

        internal static void SetPhase(int id, TrapLogic.Phase phase, Vector3? target)
        {
            if (ById.TryGetValue(id, out ChamberTrapView view) && view && view._look)
            {
                view._look.Phase = phase;
                view._look.Target = target;
            }
        }

        internal static void Remove(int id, float after)
        {
            if (!ById.TryGetValue(id, out ChamberTrapView view)) return;
            ById.Remove(id);
            if (view)
            {
                view.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(view.gameObject, after);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // On the view's own clock, a visual still showing Deploying switches to Armed once
            // TrapArmTime has passed.
            if (_look && _look.Phase == TrapLogic.Phase.Deploying && _age >= ChamberKit.TrapArmTime) _look.Phase = TrapLogic.Phase.Armed;
        }
    }
}
