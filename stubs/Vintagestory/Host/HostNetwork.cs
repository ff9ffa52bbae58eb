// Stand-in for the game: one side's network channels. A packet is serialised with protobuf-net, carried to the same-named
// channel on the other side (message types matched by registration order) and deserialised there for its handler.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public partial class HostNetwork : IServerNetworkAPI, IClientNetworkAPI
    {
        internal readonly HostApiBase Api;
        public readonly Dictionary<string, HostChannel> Channels = new();

        public HostNetwork(HostApiBase api)
        {
            Api = api;
        }

        public HostChannel RegisterChannel(string channelName)
        {
            if (!Channels.TryGetValue(channelName, out var channel)) Channels[channelName] = channel = new HostChannel(this, channelName);
            return channel;
        }

        public HostChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;

        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
    }

    public partial class HostChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly HostNetwork network;
        public readonly string Name;
        public readonly List<Type> MessageTypes = new();
        readonly Dictionary<Type, Action<HostPlayer, object>> handlers = new();
        public int Sent, Received;

        public HostChannel(HostNetwork network, string name)
        {
            this.network = network;
            Name = name;
        }

        GameHost Game => network.Api.Game;

        public HostChannel RegisterMessageType<T>()
        {
            if (!MessageTypes.Contains(typeof(T))) MessageTypes.Add(typeof(T));
            return this;
        }

        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            handlers[Checked(typeof(T))] = (player, packet) => handler((IServerPlayer)player, (T)packet);
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[Checked(typeof(T))] = (_, packet) => handler((T)packet);
            return this;
        }

        Type Checked(Type type) => MessageTypes.Contains(type) ? type : throw new InvalidOperationException($"Message type {type.Name} not registered on channel {Name}");

        // Server to the given players (the one client); null players are skipped.
        void IServerNetworkChannel.SendPacket<T>(T message, params IServerPlayer[] players)
        {
            // Every non-null entry delivers once more to the single client, whichever player it
            // names, so a player listed twice gets the packet twice; the game sends to each named
            // player's own client instead.
            foreach (var player in players ?? Array.Empty<IServerPlayer>())
                if (player != null) Transmit(message, Game.Client, Game.Player);
        }

        void IClientNetworkChannel.SendPacket<T>(T message) => Transmit(message, Game.Server, Game.ServerPlayer);

        void Transmit<T>(T message, HostApiBase to, HostPlayer receivedAs)
        {
            int index = MessageTypes.IndexOf(typeof(T));
            if (index < 0) throw new InvalidOperationException($"Message type {typeof(T).Name} not registered on channel {Name}");
            var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            var bytes = stream.ToArray();
            Sent++;
            network.Api.Logger.VerboseDebug("[net] {0} sends {1} on {2} ({3} bytes)", network.Api.Side, typeof(T).Name, Name, bytes.Length);
            Game.Send(() =>
            {
                var channel = to.Network.GetChannel(Name);
                if (channel == null || index >= channel.MessageTypes.Count)
                {
                    to.Logger.Error("[net] packet on unregistered channel {0} (type #{1}) dropped", Name, index);
                    return;
                }
                var type = channel.MessageTypes[index];
                var packet = Serializer.NonGeneric.Deserialize(type, new MemoryStream(bytes));
                channel.Received++;
                if (channel.handlers.TryGetValue(type, out var handler)) handler(receivedAs, packet);
                else to.Logger.Warning("[net] no handler for {0} on {1}", type.Name, Name);
            });
        }
    }
}
