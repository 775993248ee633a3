/*
 * Subscribes presentation handlers to the Chamber kit events so each client that runs Hook draws
 * tracers, remote anchor props and blink effects. It also patches damage so that Chamber special
 * hits without an inflictor get one. Anchor props for bodies this client has no authority over
 * live in RemoteAnchors, keyed by the body's GameObject. RemoveAnchor is the one place that
 * destroys them, and it is reached from a new placement, an anchor clear and a teleport.
 * ChamberTdfInflictor.Apply needs a Harmony instance and logs a warning instead of throwing if
 * patching fails.
 */
using System.Collections.Generic;
using ChamberMod.Skills.States;
using EntityStates;
using EntityStates.Huntress;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    // Gameplay-event presentation on every client: anchor and trap tracers, remote
    // anchor visuals, Rendezvous blink bursts and the Tour De Force tracer.
    internal static class ChamberKitVisuals
    {
        internal static void Hook()
        {
            // Without this guard a second call would subscribe every handler again and draw each
            // tracer twice.
            if (_hooked) return;
            _hooked = true;

            // When the body is gone, the tracer starts at the anchor point itself.
            ChamberKitEvents.AnchorPlaced += (body, at) =>
            {
                // Everyone sees a tracer from the hand to the anchor.
                ChamberTdfTracer.Mini(ChamberNet.Hand(body),
                                           body ? body.corePosition : at, at);
                // Remote copies get the placed-anchor visuals (local owner already has them).
                if (body && !body.hasEffectiveAuthority)
                {
                    // Clearing first keeps at most one prop pair per body; overwriting the entry
                    // alone would leave the old objects in the scene.
                    RemoveAnchor(body);
                    // Slot 0 is the tinted cylinder and slot 1 the marker cube, which is spawned
                    // with zero scale and a clear colour.
                    RemoteAnchors[body.gameObject] = new GameObject[]
                    {
                        ChamberKitAssets.Spawn("ChamberAnchor", at, Quaternion.identity,
                            new Vector3(0.5f, 1f, 0.5f), PrimitiveType.Cylinder,
                            new Color(1f, 0.83f, 0.44f)),
                        ChamberKitAssets.Spawn("ChamberAnchorMarker", at, Quaternion.identity,
                            Vector3.zero, PrimitiveType.Cube, Color.clear),
                    };
                    // Sets the marker to 1.6 on every axis after spawning, in place of the zero
                    // scale passed to Spawn.
                    RemoteAnchors[body.gameObject][1].transform.localScale = Vector3.one * 1.6f;
                }
            };
            ChamberKitEvents.AnchorCleared += RemoveAnchor;
            ChamberKitEvents.RendezvousTeleported += OnTeleported;
            ChamberKitEvents.TrapPlaced += (body, at) =>
            {
                ChamberTdfTracer.Mini(ChamberNet.Hand(body),
                                           body ? body.corePosition : at, at);
            };
            // Every client spawns the Tour De Force tracer locally from the event.
            ChamberKitEvents.TourDeForceTracer += (body, from, to) =>
                ChamberTdfTracer.Spawn(from, to, 1f, 1f);
        }

        /// <summary>
        /// Runs on every client for each teleport. The anchor is used up, so its remote props go
        /// first, then bursts and blinks play at both ends. Burst size is twice the core-to-feet
        /// height: a core 0.9 above the feet gives 1.8, and with no body it is 2.
        /// </summary>
        private static void OnTeleported(CharacterBody body, Vector3 from, Vector3 to)
        {
            RemoveAnchor(body);
            float height = body ? body.corePosition.y - body.footPosition.y : 1f;
            ChamberTeleportFx.Burst(from, height * 2f, 1f);
            ChamberTeleportFx.MercBlink(from);
            ChamberTeleportFx.Burst(to, height * 2f, 1f);
            ChamberTeleportFx.MercBlink(to);
            if (body)
            {
                ChamberTeleportFx.HideModel(body, ChamberTeleportFx.ArriveHiddenSeconds);
                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                ChamberAnim.TryPlay(
                    model ? model.GetComponent<Animator>() : null,
                    "TeleportArrive", "TeleportArrive.playbackRate", 1.2f, ChamberAnim.TeleportArriveStart, 1f);
                // Only the server grants the barrier, so it is applied once and not once per
                // client running this handler.
                if (NetworkServer.active)
                    ChamberTeleportBarrier.Grant(body);
            }
        }

        private static void RemoveAnchor(CharacterBody body)
        {
            // Does nothing for a null body or one with no tracked props, such as the local owner's
            // own anchor.
            if (body && RemoteAnchors.TryGetValue(body.gameObject, out GameObject[] old))
            {
                foreach (GameObject g in old)
                    if (g) Object.Destroy(g);
                RemoteAnchors.Remove(body.gameObject);
            }
        }

        private static bool _hooked;
        private static readonly Dictionary<GameObject, GameObject[]> RemoteAnchors =
            new Dictionary<GameObject, GameObject[]>();
    }

    // Special-slot damage from a Chamber body that arrives without an inflictor gets
    // the Tour De Force round as its inflictor.
    internal static class ChamberTdfInflictor
    {
        internal static void Apply(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            try
            {
                // Priority 800 is above Harmony's default of 400, so this prefix runs before
                // default-priority prefixes on the same method.
                harmony.Patch(
                    AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) }),
                    prefix: new HarmonyLib.HarmonyMethod(typeof(ChamberTdfInflictor), nameof(Restore))
                        { priority = 800 });
            }
            catch (System.Exception e)
            {
                log.LogWarning("[Chamber] Tour De Force inflictor restore not patched: " + e.Message);
            }
        }

        private static void Restore(DamageInfo damageInfo)
        {
            // Only fills a missing inflictor, and only for Special-source damage whose attacker
            // carries the Chamber tag; the attacker is checked before GetComponent is called on
            // it.
            if (damageInfo != null && !damageInfo.inflictor && damageInfo.damageType.damageSource == DamageSource.Special
                && damageInfo.attacker
                && ChamberNet.IsChamber(damageInfo.attacker.GetComponent<CharacterBody>()))
                damageInfo.inflictor = FireTourDeForce.TdfRound;
        }
    }
}
