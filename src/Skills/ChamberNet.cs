/*
 * Carries Chamber skill events between peers as one R2API message and falls back to direct local
 * dispatch when no network session is running. Register must run before Send. Send packs a kind, a
 * body, two vectors and an int, and each receiver resolves the body's net id back to a GameObject
 * and passes the event to ChamberKitEvents.Dispatch. IsChamber and Hand are small body lookups.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    // A Chamber skill event sent over the network; on arrival it is handed to
    // ChamberKitEvents.
    internal sealed class ChamberNetEvent : INetMessage, ISerializableObject
    {
        internal ChamberNetKind Kind;
        internal GameObject Body;
        internal Vector3 A, B;
        internal int Value;

        public void Serialize(NetworkWriter writer)
        {
            // The write order must match Deserialize exactly: kind byte, net id, A, B, Value.
            writer.Write((byte)Kind);
            NetworkIdentity id = Body ? Body.GetComponent<NetworkIdentity>() : null;
            // A missing body, or one without a NetworkIdentity, is sent as the invalid id, which
            // Deserialize turns back into a null Body.
            writer.Write(id ? id.netId : NetworkInstanceId.Invalid);
            writer.Write(A);
            writer.Write(B);
            writer.Write(Value);
        }

        public void Deserialize(NetworkReader reader)
        {
            Kind = (ChamberNetKind)reader.ReadByte();
            NetworkInstanceId nid = reader.ReadNetworkId();
            Body = nid.IsEmpty() ? null : Util.FindNetworkObject(nid);
            A = reader.ReadVector3();
            B = reader.ReadVector3();
            Value = reader.ReadInt32();
        }

        public void OnReceived()
        {
            ChamberKitEvents.Dispatch(this);
        }
    }

    internal static class ChamberNet
    {
        private static bool _registered;

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            NetworkingAPI.RegisterMessageType<ChamberNetEvent>();
        }

        internal static void Send(ChamberNetKind kind, CharacterBody body,
                                  Vector3 a = default(Vector3), Vector3 b = default(Vector3),
                                  int value = 0)
        {
            ChamberNetEvent ev = new ChamberNetEvent
            {
                Kind = kind,
                Body = body ? body.gameObject : null,
                A = a, B = b, Value = value,
            };
            // Solo (no server/client): just handle it locally.
            if (!NetworkServer.active && !NetworkClient.active)
            {
                // Solo play skips serialization, so handlers get the original GameObject directly.
                ev.OnReceived();
                return;
            }
            // A send failure is logged, not thrown, so the calling skill keeps running.
            try { ev.Send(R2API.Networking.NetworkDestination.Clients | R2API.Networking.NetworkDestination.Server); }
            catch (System.Exception e)
            {
                ChamberSkills.Log?.LogWarning("[Chamber net] " + kind + " not sent: " + e.Message);
            }
        }

        internal static bool IsChamber(CharacterBody body)
        {
            return body && body.GetComponent<ChamberBodyTag>() != null;
        }

        internal static Transform Hand(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            ChildLocator cl = model ? model.GetComponent<ChildLocator>() : null;
            // Null if the body, model, ChildLocator or HandR child is missing.
            return cl ? cl.FindChild("HandR") : null;
        }
    }
}
