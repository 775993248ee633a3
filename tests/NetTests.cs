/*
 * Tests that each ChamberKitEvents raise reaches its public event exactly once and in order, for a
 * body that is not Chamber. Trap and slow-field raises also create and remove their scene views. A
 * second test covers the cases where the body cannot travel as a network id: with no
 * NetworkIdentity, solo mode, and a body destroyed between writing and reading a message.
 * Subscriptions are made by event name through reflection and undone in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChamberMod.Skills;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ChamberMod.Tests
{
    [Collection("world")]
    public sealed class NetTests
    {
        public NetTests(World world) { }

        /// <summary>
        /// A and B are fixed points with fractional parts, so a lost coordinate shows up in the
        /// comparison; O fills the tuple slots an event does not use.
        /// </summary>
        static readonly Vector3 A = new Vector3(1.25f, -2.5f, 3.7f), B = new Vector3(-4.1f, 5f, 6.5f), O = Vector3.zero;

        // Subscribes to a kit event by name and returns the unsubscription.
        static Action On<T>(string name, T handler) where T : Delegate
        {
            // The kit events are static, so a null target is passed to add and remove.
            var ev = typeof(ChamberKitEvents).GetEvent(name);
            ev.AddEventHandler(null, handler);
            return () => ev.RemoveEventHandler(null, handler);
        }

        /// <summary>
        /// Finds any T whose transform sits at the point, using Unity's Vector3 equality; null if
        /// none.
        /// </summary>
        static T View<T>(Vector3 at) where T : Component => Object.FindObjectsOfType<T>().FirstOrDefault(v => v.transform.position == at);

        [Fact]
        public void EveryKindCrossesTheNetworkOnceAndRaisesItsEvent()
        {
            // A Lemurian is used, so the events are shown to work for any body, not only Chamber.
            CharacterBody body = GameHost.SpawnMonster("Lemurian", new Vector3(-150f, 0f, 150f));
            EngineLoop.RunFrames(1);
            var got = new List<(string, CharacterBody, Vector3, Vector3, int)>();
            var off = new[]
            {
                On<Action<CharacterBody>>("TourDeForceEquipped", b => got.Add(("Equipped", b, O, O, 0))),
                On<Action<CharacterBody>>("TourDeForceHolstered", b => got.Add(("Holstered", b, O, O, 0))),
                On<Action<CharacterBody, bool>>("TourDeForceScopeChanged", (b, on) => got.Add((on ? "ScopeOn" : "ScopeOff", b, O, O, 0))),
                On<Action<CharacterBody, int>>("TourDeForceShot", (b, v) => got.Add(("Shot", b, O, O, v))),
                On<Action<CharacterBody, Vector3, Vector3>>("TourDeForceTracer", (b, a, c) => got.Add(("TdfTracer", b, a, c, 0))),
                On<Action<CharacterBody, Vector3>>("AnchorPlaced", (b, a) => got.Add(("AnchorPlaced", b, a, O, 0))),
                On<Action<CharacterBody>>("AnchorCleared", b => got.Add(("AnchorCleared", b, O, O, 0))),
                On<Action<CharacterBody, Vector3, Vector3>>("RendezvousTeleported", (b, a, c) => got.Add(("Teleported", b, a, c, 0))),
                On<Action<CharacterBody, Vector3>>("TrapPlaced", (b, a) => got.Add(("TrapPlaced", b, a, O, 0))),
                On<Action<CharacterBody, Vector3>>("TrapAcquiring", (b, a) => got.Add(("TrapAcquiring", b, a, O, 0))),
                On<Action<CharacterBody, Vector3>>("TrapCancelled", (b, a) => got.Add(("TrapCancelled", b, a, O, 0))),
                On<Action<CharacterBody, Vector3>>("TrapDetonated", (b, a) => got.Add(("TrapDetonated", b, a, O, 0))),
            };
            try
            {
                ChamberKitEvents.RaiseEquipped(body);
                ChamberKitEvents.RaiseScope(body, true);
                ChamberKitEvents.RaiseShot(body, 4);
                ChamberKitEvents.RaiseTracer(body, A, B);
                ChamberKitEvents.RaiseScope(body, false);
                ChamberKitEvents.RaiseHolstered(body);
                ChamberKitEvents.RaiseAnchorPlaced(body, A);
                ChamberKitEvents.RaiseTeleported(body, A, B);
                ChamberKitEvents.RaiseAnchorCleared(body);
                // Trap id 9001 ties these four raises to one trap. Placing passes two vectors, but
                // the event only hands on the first.
                ChamberKitEvents.RaiseTrapPlaced(body, 9001, A, B);
                ChamberKitEvents.RaiseTrapAcquiring(body, 9001, A, B);
                // A cancelled trap keeps its view; only the detonation removes it.
                ChamberKitEvents.RaiseTrapCancelled(body, 9001, A);
                Assert.NotNull(View<ChamberTrapView>(A));
                ChamberKitEvents.RaiseTrapDetonated(body, 9001, A);
                Assert.Null(View<ChamberTrapView>(A));
                ChamberKitEvents.RaiseTrapPlaced(body, 9002, B, A);
                Assert.NotNull(View<ChamberTrapView>(B));
                // RaiseTrapRemoved is not subscribed and records nothing; it only takes down the
                // view of trap 9002.
                ChamberKitEvents.RaiseTrapRemoved(9002);
                Assert.Null(View<ChamberTrapView>(B));
                // The field raise has no body and no subscribed event; it only creates a
                // slow-field view at A.
                ChamberKitEvents.RaiseFieldSpawned(A);
                var field = View<ChamberSlowFieldView>(A);
                Assert.NotNull(field);
                Object.Destroy(field.gameObject);
            }
            finally
            {
                foreach (var unsubscribe in off) unsubscribe();
                Object.Destroy(body.master.gameObject);
                Object.Destroy(body.gameObject);
            }
            // Each raise appears exactly once in the recorded list, in the order raised.
            Assert.Equal(new[]
            {
                ("Equipped", body, O, O, 0), ("ScopeOn", body, O, O, 0), ("Shot", body, O, O, 4), ("TdfTracer", body, A, B, 0),
                ("ScopeOff", body, O, O, 0), ("Holstered", body, O, O, 0), ("AnchorPlaced", body, A, O, 0), ("Teleported", body, A, B, 0),
                ("AnchorCleared", body, O, O, 0), ("TrapPlaced", body, A, O, 0), ("TrapAcquiring", body, A, O, 0),
                ("TrapCancelled", body, A, O, 0), ("TrapDetonated", body, A, O, 0), ("TrapPlaced", body, B, O, 0),
            }, got);
            // One frame lets the destroyed objects go before the next test.
            EngineLoop.RunFrames(1);
        }

        [Fact]
        public void SoloIsHandledLocallyAndALostBodyArrivesAsNull()
        {
            CharacterBody body = GameHost.SpawnMonster("Lemurian", new Vector3(-150f, 0f, 140f));
            CharacterBody gone = GameHost.SpawnMonster("Lemurian", new Vector3(-150f, 0f, 130f));
            EngineLoop.RunFrames(1);
            var got = new List<CharacterBody>();
            Action off = On<Action<CharacterBody>>("AnchorCleared", b => got.Add(b));
            try
            {
                // a body without a net id cannot be found again on the network; solo it is handed over as is
                Object.DestroyImmediate(body.GetComponent<NetworkIdentity>());
                ChamberKitEvents.RaiseAnchorCleared(body);
                // With both server and client off, the raise is handled on the spot and hands the
                // body object to the handler; the flags are restored even if it throws.
                NetworkServer.active = NetworkClient.active = false;
                try { ChamberKitEvents.RaiseAnchorCleared(body); }
                finally { NetworkServer.active = NetworkClient.active = true; }
                // The networked raise delivers null, and the solo raise delivers the body itself.
                Assert.Equal(new[] { null, body }, got);

                // sent while the body lived, read after it is gone
                var writer = new NetworkWriter();
                // The message is written while the body still exists, so its reference can be
                // written.
                new ChamberNetEvent { Kind = ChamberNetKind.Teleported, Body = gone.gameObject, A = A, B = B, Value = 7 }.Serialize(writer);
                Object.Destroy(gone.gameObject);
                EngineLoop.RunFrames(1);
                var read = new ChamberNetEvent();
                read.Deserialize(new NetworkReader(writer.ToArray()));
                // Reading after the body is gone gives a null Body while the kind, both points and
                // the value survive unchanged.
                Assert.Equal((ChamberNetKind.Teleported, (GameObject)null, A, B, 7), (read.Kind, read.Body, read.A, read.B, read.Value));
            }
            finally
            {
                off();
                foreach (var o in new Object[] { body.gameObject, body.master.gameObject, gone.master.gameObject }) Object.Destroy(o);
            }
        }
    }
}
