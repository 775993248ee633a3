using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>The base-mode Rendezvous anchor on the body: one spot at a time, set by a press
    /// and cleared by the teleport.</summary>
    public sealed class ChamberRendezvousAnchor : MonoBehaviour
    {
        public bool HasAnchor { get; private set; }
        public Vector3 Position { get; private set; }

        /// <summary>
        /// NaN without an anchor, which DecideRendezvous reads as nothing to teleport to.
        /// </summary>
        public float DistanceFrom(Vector3 point)
        {
            return HasAnchor ? Vector3.Distance(Position, point) : float.NaN;
        }

        public void Place(Vector3 point)
        {
            Position = point;
            HasAnchor = true;
        }

        public void Clear()
        {
            HasAnchor = false;
        }
    }
}
