// Stand-in for R2API's NetworkingAPI: registered message types sent as bytes and handled once by each peer the destination reaches.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        private static readonly Dictionary<int, Func<INetMessage>> factories = new Dictionary<int, Func<INetMessage>>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            int code = Code(typeof(TMessage));
            if (factories.ContainsKey(code))
                return false;
            factories[code] = () => new TMessage();
            return true;
        }

        internal static void Send(INetMessage message, NetworkDestination destination)
        {
            int code = Code(message.GetType());
            if (!factories.ContainsKey(code))
                throw new InvalidOperationException("message type " + message.GetType().FullName + " is not registered with NetworkingAPI");
            var writer = new NetworkWriter();
            writer.Write(code);
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();

            // The only peer in a solo host run is the host, both server and client: it handles the message once.
            bool reachesHost = ((destination & NetworkDestination.Clients) != 0 && NetworkClient.active)
                || ((destination & NetworkDestination.Server) != 0 && NetworkServer.active);
            // The bytes never go over the network here: only the local host can receive the
            // message, whereas R2API sends it to remote peers as well.
            if (reachesHost)
                Receive(bytes);
        }

        private static void Receive(byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            int code = reader.ReadInt32();
            if (!factories.TryGetValue(code, out Func<INetMessage> create))
                throw new InvalidOperationException("received an unregistered message type " + code);
            INetMessage received = create();
            received.Deserialize(reader);
            received.OnReceived();
        }

        private static int Code(Type type)
        {
            int hash = 23;
            foreach (char c in type.FullName)
                hash = unchecked(hash * 31 + c);
            return hash;
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);

        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            NetworkingAPI.Send(message, destination);
        }
    }
}
