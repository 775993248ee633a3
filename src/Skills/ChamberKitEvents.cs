/*
 * Carries kit state changes from the server to every client. Each Raise method packs a kind, an
 * optional body, up to two vectors and an integer into ChamberNet.Send. Dispatch turns a received
 * ChamberNetEvent back into the matching public event. For trap and field kinds, Dispatch first
 * updates the client-side trap and field views, so the visuals follow the net events whether or
 * not other plugins listen. TrapRemoved and FieldSpawned have no public event and only drive those
 * views.
 */
using System;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>Typed events fired from wherever the kit's world state changes, so other plugins
    /// can react.</summary>
    public static class ChamberKitEvents
    {
        /// <summary>
        /// Raised through Dispatch for each body, not only the local one; ChamberHud filters with
        /// its own ownership check.
        /// </summary>
        public static event Action<CharacterBody>? TourDeForceEquipped;

        public static event Action<CharacterBody>? TourDeForceHolstered;

        /// <summary>true = scoped in.</summary>
        public static event Action<CharacterBody, bool>? TourDeForceScopeChanged;

        /// <summary>
        /// The int is the value passed to RaiseShot, the ammo count.
        /// </summary>
        public static event Action<CharacterBody, int>? TourDeForceShot;

        public static event Action<CharacterBody, Vector3, Vector3>? TourDeForceTracer;

        public static event Action<CharacterBody, Vector3>? AnchorPlaced;

        public static event Action<CharacterBody>? AnchorCleared;

        /// <summary>from, to.</summary>
        public static event Action<CharacterBody, Vector3, Vector3>? RendezvousTeleported;

        public static event Action<CharacterBody, Vector3>? TrapPlaced;

        public static event Action<CharacterBody, Vector3>? TrapAcquiring;

        public static event Action<CharacterBody, Vector3>? TrapCancelled;

        public static event Action<CharacterBody, Vector3>? TrapDetonated;

        // server raises
        internal static void RaiseEquipped(CharacterBody b) =>
            ChamberNet.Send(ChamberNetKind.Equipped, b);

        internal static void RaiseHolstered(CharacterBody b) =>
            ChamberNet.Send(ChamberNetKind.Holstered, b);

        internal static void RaiseScope(CharacterBody b, bool on) => ChamberNet.Send(
            on ? ChamberNetKind.ScopeOn : ChamberNetKind.ScopeOff,
            b
        );

        /// <summary>
        /// The ammo count travels in the integer slot; trap kinds use that same slot for the trap
        /// id.
        /// </summary>
        internal static void RaiseShot(CharacterBody b, int ammo) =>
            ChamberNet.Send(ChamberNetKind.Shot, b, value: ammo);

        internal static void RaiseTracer(CharacterBody b, Vector3 from, Vector3 to) =>
            ChamberNet.Send(ChamberNetKind.TdfTracer, b, from, to);

        internal static void RaiseAnchorPlaced(CharacterBody b, Vector3 p) =>
            ChamberNet.Send(ChamberNetKind.AnchorPlaced, b, p);

        internal static void RaiseAnchorCleared(CharacterBody b) =>
            ChamberNet.Send(ChamberNetKind.AnchorCleared, b);

        internal static void RaiseTeleported(CharacterBody b, Vector3 from, Vector3 to) =>
            ChamberNet.Send(ChamberNetKind.Teleported, b, from, to);

        /// <summary>
        /// The id lets every client match later phase changes and removal to the same trap view;
        /// the facing goes in the second vector.
        /// </summary>
        internal static void RaiseTrapPlaced(CharacterBody b, int id, Vector3 p, Vector3 facing) =>
            ChamberNet.Send(ChamberNetKind.TrapPlaced, b, p, facing, id);

        internal static void RaiseTrapAcquiring(CharacterBody b, int id, Vector3 p, Vector3 target) =>
            ChamberNet.Send(ChamberNetKind.TrapAcquiring, b, p, target, id);

        /// <summary>
        /// Cancelled and detonated send only a position, leaving the second vector unset.
        /// </summary>
        internal static void RaiseTrapCancelled(CharacterBody b, int id, Vector3 p) =>
            ChamberNet.Send(ChamberNetKind.TrapCancelled, b, p, value: id);

        internal static void RaiseTrapDetonated(CharacterBody b, int id, Vector3 p) =>
            ChamberNet.Send(ChamberNetKind.TrapDetonated, b, p, value: id);

        /// <summary>
        /// Sent with no body, so Dispatch passes null, and this kind has no public event.
        /// </summary>
        internal static void RaiseTrapRemoved(int id) =>
            ChamberNet.Send(ChamberNetKind.TrapRemoved, null, value: id);

        internal static void RaiseFieldSpawned(Vector3 p) =>
            ChamberNet.Send(ChamberNetKind.FieldSpawned, null, p);

        /// <summary>Raises the matching event for a received net event; the body is null for
        /// kinds sent without one.</summary>
        internal static void Dispatch(ChamberNetEvent e)
        {
            // Resolves the sent object to its CharacterBody; kinds sent with null, or an object
            // without the component, yield a null body.
            var body = e.Body ? e.Body.GetComponent<CharacterBody>() : null;
            // The whole switch runs inside Safe. If a view or subscriber throws, the warning is
            // logged and the rest of that dispatch is skipped, including later subscribers of the
            // same event.
            Safe(() =>
            {
                switch (e.Kind)
                {
                    case ChamberNetKind.Equipped:
                        TourDeForceEquipped?.Invoke(body);
                        break;
                    case ChamberNetKind.Holstered:
                        TourDeForceHolstered?.Invoke(body);
                        break;
                    case ChamberNetKind.ScopeOn:
                        TourDeForceScopeChanged?.Invoke(body, true);
                        break;
                    case ChamberNetKind.ScopeOff:
                        TourDeForceScopeChanged?.Invoke(body, false);
                        break;
                    case ChamberNetKind.Shot:
                        TourDeForceShot?.Invoke(body, e.Value);
                        break;
                    case ChamberNetKind.TdfTracer:
                        TourDeForceTracer?.Invoke(body, e.A, e.B);
                        break;
                    case ChamberNetKind.AnchorPlaced:
                        AnchorPlaced?.Invoke(body, e.A);
                        break;
                    case ChamberNetKind.AnchorCleared:
                        AnchorCleared?.Invoke(body);
                        break;
                    case ChamberNetKind.Teleported:
                        RendezvousTeleported?.Invoke(body, e.A, e.B);
                        break;
                    case ChamberNetKind.TrapPlaced:
                        // Value is the trap id, A the position and B the facing, in the order
                        // RaiseTrapPlaced sends them.
                        ChamberTrapView.Spawn(e.Value, e.A, e.B);
                        TrapPlaced?.Invoke(body, e.A);
                        break;
                    case ChamberNetKind.TrapAcquiring:
                        // B carries the target passed to RaiseTrapAcquiring, which is handed to
                        // the view.
                        ChamberTrapView.SetPhase(e.Value, TrapLogic.Phase.Acquiring, e.B);
                        TrapAcquiring?.Invoke(body, e.A);
                        break;
                    case ChamberNetKind.TrapCancelled:
                        ChamberTrapView.SetPhase(
                            e.Value,
                            TrapLogic.Phase.Rearming,
                            null
                        );
                        TrapCancelled?.Invoke(body, e.A);
                        break;
                    case ChamberNetKind.TrapDetonated:
                        // Detonation keeps the view for TrapPostActivationLife seconds, while
                        // TrapRemoved deletes it at once.
                        ChamberTrapView.Remove(e.Value, ChamberKit.TrapPostActivationLife);
                        TrapDetonated?.Invoke(body, e.A);
                        break;
                    case ChamberNetKind.TrapRemoved:
                        ChamberTrapView.Remove(e.Value, 0f);
                        break;
                    case ChamberNetKind.FieldSpawned:
                        ChamberSlowFieldView.Spawn(e.A);
                        break;
                }
            });
        }

        /// <summary>
        /// Catches and logs the exception, so a throwing handler ends as a warning rather than
        /// propagating to the caller of Dispatch.
        /// </summary>
        static void Safe(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                ChamberSkills.Log?.LogWarning("[Chamber skills] event handler threw: " + ex.Message);
            }
        }
    }
}
