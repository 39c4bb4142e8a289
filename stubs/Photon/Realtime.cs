// Stand-in for Photon.Realtime (Photon's room/player client model): players and the room as one
// world sees them, event options and the event callback interface. The data lives in the shared
// in-process room server (StandIn.Photon.RoomServer); these objects are the world's own views.
using ExitGames.Client.Photon;
using StandIn.Photon;

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class WebFlags { }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    /// <summary>A player in the room as one world sees it; updates arrive with that world's incoming queue.</summary>
    public class Player
    {
        private readonly RoomClient _view;

        internal Player(RoomClient view, int actor, string nickName, string userId, Hashtable props)
        {
            _view = view;
            ActorNumber = actor;
            NickName = nickName;
            UserId = userId;
            CustomProperties = props ?? new Hashtable();
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public string UserId { get; }
        public Hashtable CustomProperties { get; }

        /// <summary>Merges the properties (a null value removes the key). With expectedProperties it is a
        /// compare-and-set: false and no change unless every expected key holds the expected value.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            return _view.Server.SetProperties(_view, ActorNumber, propertiesToSet, expectedProperties);
        }

        public override string ToString() { return "#" + ActorNumber.ToString("00") + " '" + NickName + "'"; }
    }

    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    /// <summary>The joined room as one world sees it.</summary>
    public class Room : RoomInfo
    {
        private readonly RoomClient _view;

        internal Room(RoomClient view, string name)
        {
            _view = view;
            Name = name;
        }

        public string Name { get; }

        /// <summary>Property changes are echoed to the sender as well.</summary>
        public bool BroadcastPropertiesChangeToAll { get; } = true;

        /// <summary>The player with that actor number in this world's view; with findMaster, 0 means the master client.</summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = _view.MasterActorNumber;
            return _view.PlayerView(id);
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            return _view.Server.SetProperties(_view, 0, propertiesToSet, expectedProperties);
        }
    }
}
