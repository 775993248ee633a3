using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>Trademark recharges each stock independently (a Forgive-style queue).</summary>
    public sealed class ChamberTrapCharges : MonoBehaviour
    {
        /// <summary>
        /// Seconds each spent stock has been recharging, oldest first; there is one entry per
        /// missing stock.
        /// </summary>
        private readonly List<float> _spent = new List<float>();
        private GenericSkill _slot;
        private int _lastStock = -1;
        private float _lastStopwatch;

        private void FixedUpdate()
        {
            if (!_slot)
            {
                SkillLocator locator = GetComponent<SkillLocator>();
                _slot = locator ? locator.secondary : null;
            }
            // Queue state is dropped when the secondary slot is not Trademark, and _lastStock = -1
            // makes the next tick start fresh.
            if (!_slot || !ChamberKitSkills.Trademark || _slot.skillDef != ChamberKitSkills.Trademark)
            {
                _spent.Clear();
                _lastStock = -1;
                return;
            }

            for (int i = 0; i < _spent.Count; i++) _spent[i] += Time.fixedDeltaTime;

            int stock = _slot.stock;
            // Only comparing with the previous tick tells spends from refunds and recharges; on
            // the first tick both branches are skipped.
            if (_lastStock >= 0 && stock < _lastStock)
            {
                // A trap landed: one fresh queue entry per missing stock.
                for (int i = stock; i < _lastStock; i++) _spent.Add(0f);
            }
            else if (_lastStock >= 0 && stock > _lastStock)
            {
                // Refunds take the most recent entries, a completed recharge the oldest...
                bool recharged = _slot.rechargeStopwatch < _lastStopwatch;
                // A stopwatch that went down between ticks means the vanilla recharge completed.
                for (int i = _lastStock; i < stock && _spent.Count > 0; i++) _spent.RemoveAt(recharged ? 0 : _spent.Count - 1);
                // ...and a completed recharge pulls the vanilla stopwatch back down to its
                // oldest entry, so the meter only ever shows real progress.
                if (recharged && _spent.Count > 0)
                {
                    float projected = _slot.cooldownRemaining + _slot.rechargeStopwatch;
                    // The stopwatch is capped just under projected so it cannot complete again
                    // this tick, and never set above the oldest entry's progress.
                    _slot.rechargeStopwatch = Mathf.Min(_spent[0], Mathf.Max(0f, projected - 0.01f));
                }
            }
            // Reconciles the queue with the real missing count. Extra entries drop from the oldest
            // end, and missing ones start at the current stopwatch.
            int queue = Mathf.Max(0, _slot.maxStock - stock);
            while (_spent.Count > queue) _spent.RemoveAt(0);
            while (_spent.Count < queue) _spent.Add(_slot.rechargeStopwatch);

            _lastStock = stock;
            _lastStopwatch = _slot.rechargeStopwatch;
        }
    }
}
