// Stand-in for ExitGames.Client.Photon (Photon's transport library): the Hashtable that carries
// custom properties, the EventData handed to event callbacks, and the send options.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a missing key reads as null instead of throwing.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }

        public new object this[object key]
        {
            get { return key != null && TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }

    /// <summary>One received event: its code, the sender's actor number and the content.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
