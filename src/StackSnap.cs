/*
 * Keeps each player's stack-snap choice in step between client and server. RegisterChannel must
 * run on both sides first, since StartServer and StartClient look the channel up by name. On the
 * client, a hotkey flips a static flag and sends a packet holding the new value. The server
 * handler records which player UIDs are on, and IsOn answers from the server set or the client
 * flag, depending on the world's side.
 */
using System.Collections.Concurrent;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace UniversalDisplayLib
{
    /// <summary>
    /// The per-player stack-snap toggle. The client flips it with a hotkey and sends its state to the
    /// server, which keeps track of which players have it on.
    /// </summary>
    public static class StackSnap
    {
        public const string HotKeyCode = "universaldisplaylib-stacksnap";
        private const string Channel = "udstacksnap";

        /// <summary>The client's own setting.</summary>
        public static bool ClientOn;

        /// <summary>
        /// Used as a set: the value is always true, and a player counts as on only while their UID
        /// is a key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> serverOn = new ConcurrentDictionary<string, bool>();
        private static IClientNetworkChannel clientChannel;

        /// <summary>Registers the network channel and its packet type.</summary>
        public static void RegisterChannel(ICoreAPI api)
        {
            api.Network.RegisterChannel(Channel).RegisterMessageType<StackSnapPacket>();
        }

        public static void StartServer(ICoreServerAPI sapi)
        {
            // Static state outlives a server session, so it is emptied when the server starts.
            serverOn.Clear();
            sapi.Network.GetChannel(Channel).SetMessageHandler<StackSnapPacket>((player, p) =>
            {
                if (p.On) serverOn[player.PlayerUID] = true;
                else serverOn.TryRemove(player.PlayerUID, out _);
            });
            // A reconnecting client starts off; only a new packet turns the server's view back on.
            sapi.Event.PlayerDisconnect += player => serverOn.TryRemove(player.PlayerUID, out _);
        }

        public static void StartClient(ICoreClientAPI capi)
        {
            // Starts off, matching the server, which has no entry for a player who just joined.
            ClientOn = false;
            clientChannel = capi.Network.GetChannel(Channel);
            // Default key U, with the three modifier flags all false.
            capi.Input.RegisterHotKey(HotKeyCode, Lang.Get("universaldisplaylib:hotkey-stacksnap"),
                GlKeys.U, HotkeyType.GUIOrOtherControls, false, false, false);
            capi.Input.SetHotKeyHandler(HotKeyCode, _ =>
            {
                ClientOn = !ClientOn;
                // With no channel, only the local flag changes and the server keeps its old view.
                clientChannel?.SendPacket(new StackSnapPacket { On = ClientOn });
                // Shows the new state as an in-game message, with the channel name as its code.
                capi.TriggerIngameError(capi, Channel,
                    Lang.Get(ClientOn ? "universaldisplaylib:stacksnap-on" : "universaldisplaylib:stacksnap-off"));
                return true;
            });
        }

        /// <summary>Whether the player's setting is on. World may be the client world or a server world.</summary>
        public static bool IsOn(IWorldAccessor world, IPlayer player)
        {
            if (world == null || player == null) return false;
            // On the client the player argument is not used: the result is always the local
            // player's own setting.
            return world.Side == EnumAppSide.Server
                ? serverOn.ContainsKey(player.PlayerUID)
                : ClientOn;
        }

        [ProtoContract]
        public class StackSnapPacket
        {
            /// <summary>
            /// Client and server use this same class, so tag 1 matches on both sides.
            /// </summary>
            [ProtoMember(1)]
            public bool On;
        }
    }
}
