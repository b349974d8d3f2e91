/*
 * Base for listeners with a fixed lifecycle: Open, then Accept connections, then Close. AcceptMany
 * drives the accept loop.
 */
using System;
using bralatra.http.connections;
using bralatra.type;

namespace bralatra.http.listener
{
    public abstract class Listener : IDisposable
    {
        public abstract bool IsOpen { get; }

        public abstract void Open();
        public abstract void Close();
        public abstract Connection Accept();
        public abstract void Dispose();

        public IPv6 Listen { get; }
        public int Port { get; }

        public Endpoint LocalEndpoint => new Endpoint(Listen, Port);

        protected Listener(IPv6 listen, int port)
        {
            Listen = listen;
            Port = port;
        }

        /// <summary>
        /// The handler runs on the calling thread, so the next Accept waits until it returns.
        /// IsOpen is checked only between accepts.
        /// </summary>
        public virtual void AcceptMany(Action<Connection> handler)
        {
            while (IsOpen)
                handler(Accept());
        }
    }
}
