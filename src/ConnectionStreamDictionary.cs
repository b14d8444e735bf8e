/*
 * Keeps named connection objects in one concurrent map, which the socket and serial-port methods
 * of this class also use. A lookup of an absent name gives null. Dispose empties the map and
 * disposes whatever it removes.
 */
using System;
using System.Collections.Concurrent;

namespace Seagull.Integrations
{
    /// <summary>
    /// The connections that the actions of one integration share: named objects kept open
    /// between actions. Dispose closes every one of them.
    /// </summary>
    public partial class ConnectionStreamDictionary : IDisposable
    {
        private readonly ConcurrentDictionary<string, object> _connections = new ConcurrentDictionary<string, object>();

        public object this[string name]
        {
            get
            {
                object value;
                return _connections.TryGetValue(name, out value) ? value : null;
            }
            set { _connections[name] = value; }
        }

        public bool TryGetValue(string name, out object value)
        {
            return _connections.TryGetValue(name, out value);
        }

        public void Dispose()
        {
            foreach (var name in _connections.Keys)
            {
                object value;
                // Each entry is removed before it is disposed, so it is disposed at most once,
                // even when Dispose runs twice or on two threads. Any exception other than
                // ObjectDisposedException ends the loop.
                if (_connections.TryRemove(name, out value) && value is IDisposable)
                {
                    try { ((IDisposable)value).Dispose(); }
                    catch (ObjectDisposedException) { }
                }
            }
        }
    }
}
