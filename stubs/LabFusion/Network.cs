// Stand-in for LabFusion, the multiplayer mod (a plain stand-in whose message path is real, see README).
// What a mod relays is written to bytes and left, with its route and sender, on an in-process network;
// the host's side reads it from there and delivers it, as it would arrive at another player, to the
// handler registered for it. Who is in the server, who hosts, and the local player's id are set by the
// host's side.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
        public static bool IsHost { get; set; }
    }

    public sealed class MessageRoute
    {
        public readonly bool ToServer, Reliable;

        public MessageRoute(bool toServer, bool reliable)
        {
            ToServer = toServer;
            Reliable = reliable;
        }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToServer = new MessageRoute(true, true);
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute(false, true);
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute(false, false);
    }

    // One message on its way: the handler it is for, its route, who sent it and its bytes.
    public class RelayedMessage
    {
        public Type Handler;
        public MessageRoute Route;
        public byte Sender;
        public byte[] Bytes;
    }

    public static class LoopbackNetwork
    {
        public static readonly List<RelayedMessage> Sent = new List<RelayedMessage>();

        // The message arrives here, from its sender, at the handler registered for it.
        public static void Deliver(RelayedMessage message)
        {
            if (ModuleMessageManager.Handlers.TryGetValue(message.Handler, out ModuleMessageHandler handler))
                handler.Handle(new ReceivedMessage(message.Bytes, message.Sender));
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            NetWriter writer = new NetWriter();
            data.Serialize(writer);
            LoopbackNetwork.Sent.Add(new RelayedMessage
            {
                Handler = typeof(THandler), Route = route, Sender = PlayerIDManager.LocalSmallID, Bytes = writer.ToArray(),
            });
        }
    }

    public class ReceivedMessage
    {
        private readonly byte[] bytes;

        public ReceivedMessage(byte[] bytes, byte sender)
        {
            this.bytes = bytes;
            Sender = sender;
        }

        public byte? Sender { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            T data = new T();
            data.Serialize(new NetReader(bytes));
            return data;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
    }

    public static class ModuleManager
    {
        public static readonly List<Module> Modules = new List<Module>();

        public static void RegisterModule<T>() where T : Module, new() => Modules.Add(new T());
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);

        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        public static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new Dictionary<Type, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T)] = new T();
    }
}

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID { get; set; }
    }

    public class PlayerID
    {
        public byte SmallID;
    }
}

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        public bool IsOwner;
    }

    public class RigRefs
    {
        public RigManager RigManager;
    }

    // A player in the server, as the host's side lists her.
    public class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public PlayerID PlayerID;
        public NetworkEntity NetworkEntity;
        public RigRefs RigRefs;

        public bool HasRig => RigRefs != null && RigRefs.RigManager != null;
    }
}
