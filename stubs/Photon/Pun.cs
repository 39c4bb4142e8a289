// Stand-in for Photon.Pun (PUN's static network facade and PhotonView). The local client state is
// per world: the thread-static client bound by the host (StandIn.Photon.RoomClient.Bind).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using StandIn.Photon;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        [ThreadStatic] private static RoomClient _client;
        [ThreadStatic] private static List<object> _targets;

        internal static RoomClient Client
        {
            get { return _client; }
            set { _client = value; }
        }

        public static Player LocalPlayer { get { return _client?.LocalPlayer; } }
        public static bool InRoom { get { return _client != null && _client.InRoom; } }
        public static Room CurrentRoom { get { return InRoom ? _client.Room : null; } }
        public static bool IsMasterClient { get { return InRoom && _client.MasterActorNumber == _client.ActorNumber; } }
        public static Player[] PlayerList { get { return InRoom ? _client.PlayerViews().ToArray() : new Player[0]; } }
        public static Player[] PlayerListOthers
        {
            get { return InRoom ? _client.PlayerViews().Where(p => p.ActorNumber != _client.ActorNumber).ToArray() : new Player[0]; }
        }

        /// <summary>The shared server clock in milliseconds, as an int that wraps around.</summary>
        public static int ServerTimestamp { get { return _client != null ? _client.Server.ServerTimestamp : 0; } }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return InRoom && _client.Server.RaiseEvent(_client, eventCode, eventContent, raiseEventOptions ?? new RaiseEventOptions());
        }

        /// <summary>Delivery into the receivers' queues is immediate, so there is nothing to flush.</summary>
        public static void SendAllOutgoingCommands() { }

        public static void AddCallbackTarget(object target)
        {
            if (target == null) return;
            if (_targets == null) _targets = new List<object>();
            if (!_targets.Contains(target)) _targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            _targets?.Remove(target);
        }

        internal static void DeliverEvent(EventData ev)
        {
            if (_targets == null) return;
            foreach (object target in _targets.ToArray())
                if (target is IOnEventCallback callback && _targets.Contains(target)) callback.OnEvent(ev);
        }
    }

    /// <summary>The network identity of an object; OwnerActorNr is the actor that owns it.</summary>
    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }

        public Player Owner { get { return PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr); } }

        public bool IsMine
        {
            get { return OwnerActorNr != 0 && PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == OwnerActorNr; }
        }
    }
}
