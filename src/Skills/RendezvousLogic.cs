namespace ChamberMod.Skills
{
    // The F slot: first press lays the anchor, second press - in range and
    // grounded - teleports back to it and locks out for 1.2 s. One anchor at a
    // time; out of range is swallowed and keeps the anchor.
    public sealed class RendezvousLogic
    {
        /// <summary>
        /// With a 121.5 m radius, the icon goes out only past 122 m and back in at 121.5 m or less,
        /// so standing on the edge does not flicker it.
        /// </summary>
        public const float RangeHysteresis = 0.5f; // m past the radius before the active icon flips

        public bool HasAnchor { get; private set; }
        public float LockoutLeft { get; private set; }
        public bool ShowActiveIcon => HasAnchor && _inRange;
        public bool Locked => LockoutLeft > 0f;

        // hysteresis: in range at the anchor radius, out only past it plus the margin
        private bool _inRange;

        /// <summary>-1/0/+1: the cue once per crossing of the anchor radius.</summary>
        public int RangeEdge(float distanceToAnchor)
        {
            // no anchor or no distance means no cue
            if (!HasAnchor || float.IsNaN(distanceToAnchor)) return 0;
            // Going out needs the extra margin but coming back in needs only the radius.
            if (_inRange && distanceToAnchor > ChamberKit.AnchorRange + RangeHysteresis)
            { _inRange = false; return -1; }
            if (!_inRange && distanceToAnchor <= ChamberKit.AnchorRange) { _inRange = true; return 1; }
            return 0;
        }

        public RendezvousPress Press(float distanceToAnchor, bool grounded)
        {
            // The lockout swallows every press, including placing a new anchor.
            if (Locked) return RendezvousPress.Ignored;
            if (!HasAnchor)
            {
                HasAnchor = true;
                // A newly placed anchor is always in range, so no entry cue fires right after
                // placing it.
                _inRange = true;
                return RendezvousPress.PlaceAnchor;
            }
            // NaN counts as out of range, and the anchor is kept so the player can walk back and
            // try again.
            if (float.IsNaN(distanceToAnchor) || distanceToAnchor > ChamberKit.AnchorRange) return RendezvousPress.OutOfRange;
            if (!grounded) return RendezvousPress.NotGrounded;
            // The anchor is used up by the teleport, so the next press places a fresh one.
            HasAnchor = false;
            LockoutLeft = ChamberKit.TeleportLockout;
            return RendezvousPress.Teleport;
        }

        /// <summary>Runs the lockout down.</summary>
        public void Tick(float dt)
        {
            if (LockoutLeft > 0f) LockoutLeft = System.Math.Max(0f, LockoutLeft - dt);
        }

        // drops the anchor and any lockout
        public void Reset()
        {
            HasAnchor = false;
            LockoutLeft = 0;
        }
    }
}
