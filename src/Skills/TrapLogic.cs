namespace ChamberMod.Skills
{
    // The trap's brain, pure: arm, wait for an enemy, acquire, then detonate or
    // re-arm when the enemy leaves. Enemy detection is an input, events go out.
    public sealed class TrapLogic
    {
        // Deploying is the view's name for a fresh trap's Arming: it spins there until armed.
        public enum Phase { Arming, Armed, Acquiring, Rearming, Done, Deploying = Arming }

        private float _timer;
        public Phase Current { get; private set; } = Phase.Arming;

        public TrapEvent Step(float dt, bool enemyInRange)
        {
            switch (Current)
            {
                case Phase.Arming:
                    _timer += dt;
                    // The timer is reset on every phase change, so each phase counts its own time.
                    if (_timer >= ChamberKit.TrapArmTime) { Current = Phase.Armed; _timer = 0; return TrapEvent.Armed; }
                    return TrapEvent.None;
                case Phase.Rearming:
                    _timer += dt;
                    if (_timer >= ChamberKit.TrapRearmTime) { Current = Phase.Armed; _timer = 0; return TrapEvent.Armed; }
                    return TrapEvent.None;
                case Phase.Armed:
                    if (enemyInRange) { Current = Phase.Acquiring; _timer = 0; return TrapEvent.Acquiring; }
                    return TrapEvent.None;
                case Phase.Acquiring:
                    // A target that leaves mid-acquire sends the trap to rearming rather than back
                    // to armed, which imposes a cooldown before it can acquire again.
                    if (!enemyInRange) { Current = Phase.Rearming; _timer = 0; return TrapEvent.Cancelled; }
                    _timer += dt;
                    // Done is final: every later Step returns None.
                    if (_timer >= ChamberKit.TrapAcquireTime) { Current = Phase.Done; return TrapEvent.Detonate; }
                    return TrapEvent.None;
                default:
                    return TrapEvent.None;
            }
        }
    }
}
