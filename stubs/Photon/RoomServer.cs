// Stand-in for the Photon cloud: an in-process room server shared by the worlds (players) of one
// process, and each world's client handle. Host-side API, not seen by the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Realtime;

namespace StandIn.Photon
{
    /// <summary>One room: its players with their properties, the room properties, the event queues and
    /// the server clock. Every member is guarded by one lock; worlds only touch it through their client.</summary>
    public sealed class RoomServer
    {
        internal readonly object Gate = new object();
        private readonly SortedDictionary<int, RoomClient> _members = new SortedDictionary<int, RoomClient>();
        private readonly Hashtable _roomProps = new Hashtable();
        private int _nextActor = 1;
        private double _timeMs;

        public RoomServer(string name, double startMs = 0)
        {
            Name = name;
            _timeMs = startMs;
        }

        public string Name { get; }

        public void Advance(double milliseconds)
        {
            lock (Gate) _timeMs += milliseconds;
        }

        /// <summary>The clock as Photon hands it out: whole milliseconds in an int that wraps around.</summary>
        public int ServerTimestamp
        {
            get { lock (Gate) return unchecked((int)(long)Math.Floor(_timeMs)); }
        }

        /// <summary>A new player joins; actor numbers count up from 1 in join order and are never reused.</summary>
        public RoomClient Join(string nickName, string userId = null)
        {
            lock (Gate)
            {
                int actor = _nextActor++;
                RoomClient client = new RoomClient(this, actor, nickName, userId, Wire.CopyTable(_roomProps), _members.Values);
                foreach (RoomClient m in _members.Values)
                    m.Enqueue(() => m.AddPlayerView(actor, nickName, userId, new Hashtable()));
                _members.Add(actor, client);
                return client;
            }
        }

        internal void Leave(RoomClient client)
        {
            lock (Gate)
            {
                if (!_members.Remove(client.ActorNumber)) return;
                client.Left();
                foreach (RoomClient m in _members.Values)
                    m.Enqueue(() => m.RemovePlayerView(client.ActorNumber));
            }
        }

        /// <summary>actor 0 = the room's properties. The caller's own view takes a plain write at once;
        /// every member (the caller included) gets the change in its queue, in server order.</summary>
        internal bool SetProperties(RoomClient caller, int actor, Hashtable props, Hashtable expected)
        {
            if (props == null || props.Count == 0) return false;
            Hashtable changes = Wire.CopyTable(props);
            Hashtable expect = expected == null ? null : Wire.CopyTable(expected);
            lock (Gate)
            {
                if (!caller.InRoom) return false;
                Hashtable target;
                if (actor == 0) target = _roomProps;
                else if (_members.TryGetValue(actor, out RoomClient owner)) target = owner.ServerProps;
                else return false;
                if (expect != null && !Wire.Matches(target, expect)) return false;
                Wire.Merge(target, changes);
                if (expect == null && PhotonNetwork.Client == caller) caller.ApplyProps(actor, Wire.CopyTable(changes));
                foreach (RoomClient m in _members.Values)
                {
                    Hashtable copy = Wire.CopyTable(changes);
                    m.Enqueue(() => m.ApplyProps(actor, copy));
                }
                return true;
            }
        }

        internal bool RaiseEvent(RoomClient caller, byte code, object content, RaiseEventOptions options)
        {
            object data = Wire.Copy(content);
            lock (Gate)
            {
                if (!caller.InRoom) return false;
                IEnumerable<RoomClient> to;
                if (options.TargetActors != null)
                    to = options.TargetActors.Distinct().Where(_members.ContainsKey).Select(a => _members[a]);
                else
                    to = _members.Values.Where(m => m != caller);
                foreach (RoomClient m in to.ToList())
                {
                    EventData ev = new EventData { Code = code, Sender = caller.ActorNumber, CustomData = Wire.Copy(data) };
                    m.Enqueue(() => PhotonNetwork.DeliverEvent(ev));
                }
                return true;
            }
        }
    }

    /// <summary>One world's connection to the room: its views of the players and the room, and its
    /// queue of incoming changes and events, applied by DispatchIncoming on the world's thread.</summary>
    public sealed class RoomClient
    {
        private readonly Queue<Action> _incoming = new Queue<Action>();
        private readonly SortedDictionary<int, Player> _players = new SortedDictionary<int, Player>();
        private volatile bool _present = true;

        internal RoomClient(RoomServer server, int actor, string nickName, string userId, Hashtable roomProps, IEnumerable<RoomClient> others)
        {
            Server = server;
            ActorNumber = actor;
            NickName = nickName;
            UserId = userId;
            Room = new Room(this, server.Name);
            Wire.Merge(Room.CustomProperties, roomProps);
            foreach (RoomClient o in others) AddPlayerView(o.ActorNumber, o.NickName, o.UserId, Wire.CopyTable(o.ServerProps));
            LocalPlayer = AddPlayerView(actor, nickName, userId, new Hashtable());
        }

        public RoomServer Server { get; }
        public int ActorNumber { get; }
        public string NickName { get; }
        public string UserId { get; }
        public Player LocalPlayer { get; }
        public Room Room { get; }
        public bool InRoom { get { return _present; } }

        /// <summary>Server-side properties of this player (guarded by the server's lock).</summary>
        internal Hashtable ServerProps { get; } = new Hashtable();

        /// <summary>Makes this the current thread's PhotonNetwork client (the world's thread).</summary>
        public void Bind() { PhotonNetwork.Client = this; }

        public static void Unbind() { PhotonNetwork.Client = null; }

        /// <summary>Applies the queued changes and delivers the queued events to this thread's callback
        /// targets, in arrival order. Returns how many items were handled. Call it on the bound thread.</summary>
        public int DispatchIncoming()
        {
            if (PhotonNetwork.Client != this)
                throw new InvalidOperationException("DispatchIncoming: client '" + NickName + "' is not bound to this thread.");
            Action[] batch;
            lock (Server.Gate)
            {
                batch = _incoming.ToArray();
                _incoming.Clear();
            }
            ExceptionDispatchInfo first = null;
            foreach (Action item in batch)
            {
                try { item(); }
                catch (Exception e) { if (first == null) first = ExceptionDispatchInfo.Capture(e); }
            }
            first?.Throw();
            return batch.Length;
        }

        /// <summary>The player leaves: their properties go, the others' player lists drop them.</summary>
        public void Leave() { Server.Leave(this); }

        // --- called under the server's lock
        internal void Enqueue(Action item) { if (_present) _incoming.Enqueue(item); }

        internal void Left()
        {
            _present = false;
            _incoming.Clear();
        }

        // --- the world's views, touched on its thread (or before it runs)
        internal Player AddPlayerView(int actor, string nickName, string userId, Hashtable props)
        {
            Player p = new Player(this, actor, nickName, userId, props);
            _players[actor] = p;
            return p;
        }

        internal void RemovePlayerView(int actor)
        {
            if (actor != ActorNumber) _players.Remove(actor);
        }

        internal void ApplyProps(int actor, Hashtable changes)
        {
            Hashtable target = actor == 0 ? Room.CustomProperties : PlayerView(actor)?.CustomProperties;
            if (target != null) Wire.Merge(target, changes);
        }

        internal Player PlayerView(int actor)
        {
            return _players.TryGetValue(actor, out Player p) ? p : null;
        }

        internal IEnumerable<Player> PlayerViews() { return _players.Values; }

        internal int MasterActorNumber { get { return _players.Count > 0 ? _players.Keys.First() : 0; } }
    }

    /// <summary>What crossing the wire does to values: copies, merges and the compare of compare-and-set.</summary>
    internal static class Wire
    {
        public static object Copy(object v)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i)), i);
                return copy;
            }
            if (v is IDictionary d)
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(v.GetType());
                foreach (DictionaryEntry e in d) copy[Copy(e.Key)] = Copy(e.Value);
                return copy;
            }
            throw new InvalidOperationException("Photon cannot send a value of type " + v.GetType().FullName + ".");
        }

        public static Hashtable CopyTable(Hashtable t) { return (Hashtable)Copy(t); }

        /// <summary>Merges changes into target; a null value removes the key.</summary>
        public static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> kv in changes)
            {
                if (kv.Value == null) target.Remove(kv.Key);
                else target[kv.Key] = kv.Value;
            }
        }

        /// <summary>Every expected key holds the expected value (null expected = key absent).</summary>
        public static bool Matches(Hashtable current, Hashtable expected)
        {
            return expected.All(kv => ValuesEqual(current[kv.Key], kv.Value));
        }

        public static bool ValuesEqual(object a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a is Array x && b is Array y)
            {
                if (x.Length != y.Length) return false;
                IEnumerator ex = x.GetEnumerator(), ey = y.GetEnumerator();
                while (ex.MoveNext() && ey.MoveNext())
                    if (!ValuesEqual(ex.Current, ey.Current)) return false;
                return true;
            }
            if (a is IDictionary da && b is IDictionary db)
            {
                if (da.Count != db.Count) return false;
                foreach (DictionaryEntry e in da)
                    if (!db.Contains(e.Key) || !ValuesEqual(e.Value, db[e.Key])) return false;
                return true;
            }
            return a.Equals(b);
        }
    }
}
