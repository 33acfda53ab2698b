// Stand-in for ExitGames.Client.Photon.Hashtable (Photon client library): the key/value table used for
// custom room and player properties. Reading a missing key gives null.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }

        public new object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in this) parts.Add("(" + kv.Key + ")=(" + kv.Value + ")");
            return "{" + string.Join(", ", parts) + "}";
        }
    }
}
