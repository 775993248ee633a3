using System.Collections.Generic;

namespace ChamberMod.Skills
{
    // Tour De Force, state only. The first R press equips five shots per charge;
    // further presses toggle the scope. Shots are spaced by the shot interval, and
    // the weapon holsters once empty or after the idle time without a shot. Weak-point
    // streaks are kept per target.
    public sealed class TdfLogic
    {
        private float _idle;
        private float _cooldown;

        public bool Equipped { get; private set; }
        public bool Scoped { get; private set; }
        public int Ammo { get; private set; }

        /// <summary>
        /// Targets are integer keys, so the caller decides what identifies a target.
        /// </summary>
        public int StreakOn(int target) => _streaks.TryGetValue(target, out var s) ? s : 0;

        /// <summary>One weak-point hit on the target: its streak rises (capped at
        /// TdfStreakMax); returns the new streak.</summary>
        public int RegisterWeakPointHit(int target)
        {
            return _streaks[target] = System.Math.Min(ChamberKit.TdfStreakMax, StreakOn(target) + 1);
        }

        private readonly Dictionary<int, int> _streaks = new Dictionary<int, int>();

        /// <summary>Seconds left before the idle holster; 0 when not equipped.</summary>
        public float IdleLeft => Equipped ? System.Math.Max(0f, ChamberKit.TdfIdleHolster - _idle) : 0f;

        /// <summary>Seconds until the next shot may fire; 0 = ready.</summary>
        public float ShotCooldown => _cooldown;

        /// <summary>Why the last holster ran: empty, or the idle time.</summary>
        public string HolsterReason { get; private set; } = string.Empty;

        public bool CanFire => Equipped && Ammo > 0 && _cooldown <= 0f;

        public TdfAction PressR(int charges = 1)
        {
            if (!Equipped)
            {
                Equipped = true;
                Scoped = false;
                // At least one charge's worth is loaded: 2 charges give 10 shots, and 0 charges
                // give 5.
                Ammo = ChamberKit.TdfAmmo * System.Math.Max(1, charges);
                _streaks.Clear();
                _idle = 0;
                // firing is off during the equip time
                _cooldown = ChamberKit.TdfEquipTime;
                return TdfAction.Equip;
            }
            // Scope presses never reload or reset the idle timer.
            Scoped = !Scoped;
            return Scoped ? TdfAction.ScopeOn : TdfAction.ScopeOff;
        }

        public TdfAction PressFire()
        {
            if (!CanFire) return TdfAction.None;
            Ammo--;
            // Only firing resets the idle time; scoping does not.
            _idle = 0;
            _cooldown = ChamberKit.TdfShotInterval;
            return TdfAction.Fired;
        }

        public TdfAction Tick(float dt)
        {
            if (!Equipped) return TdfAction.None;
            if (_cooldown > 0f) _cooldown = System.Math.Max(0f, _cooldown - dt);
            _idle += dt;
            // out of ammo and past the last shot's interval: holster
            if (Ammo <= 0 && _cooldown <= 0f) { HolsterReason = "empty"; return DoHolster(); }
            if (_idle >= ChamberKit.TdfIdleHolster)
            {
                HolsterReason = $"idle {_idle:0.0}s, dt {dt:0.###}";
                return DoHolster();
            }
            return TdfAction.None;
        }

        public void Reset()
        {
            // Unlike the holster path, this also clears the idle time and cooldown and sets no
            // holster reason.
            _streaks.Clear(); Equipped = false; Scoped = false;
            Ammo = 0; _idle = 0; _cooldown = 0;
        }

        private TdfAction DoHolster()
        {
            _streaks.Clear(); Equipped = false; Scoped = false; Ammo = 0;
            return TdfAction.Holster;
        }
    }
}
