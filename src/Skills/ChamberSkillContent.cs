/*
 * Enums shared by the skill code: trap events, byte-sized network message kinds, Rendezvous press
 * outcomes and Tour De Force rifle actions.
 */
namespace ChamberMod.Skills {
public enum TrapEvent { None, Armed, Acquiring, Cancelled, Detonate }
enum ChamberNetKind : byte {
    Equipped, Holstered, ScopeOn, ScopeOff, Shot,
    AnchorPlaced, AnchorCleared, Teleported,
    TrapPlaced, TrapAcquiring, TrapCancelled, TrapDetonated, TrapRemoved, FieldSpawned,
    TdfTracer
}
public enum RendezvousPress { Ignored, PlaceAnchor, Teleport, OutOfRange, NotGrounded }
public enum TdfAction { None, Equip, Holster, ScopeOn, ScopeOff, Fired }
}
