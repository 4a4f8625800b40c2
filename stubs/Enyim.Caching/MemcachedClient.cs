// Stand-in for the EnyimMemcached client, whose package is not served here: only the names SvrMgr
// calls. Stats() asks each configured server for its statistics with memcached's text protocol
// command "stats"; a server that does not answer has none. Each call opens and closes its own
// connections, so Dispose has nothing left to release.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;

namespace Enyim.Caching.Configuration
{
    public class MemcachedClientConfiguration
    {
        public IList<IPEndPoint> Servers { get; } = new List<IPEndPoint>();
    }
}

namespace Enyim.Caching.Memcached
{
    /// <summary>Each item is read from the "STAT" line of the same place in ServerStats.Names.</summary>
    public enum StatItem
    {
        Version, Uptime, ItemCount, UsedBytes, SetCount, GetCount, GetHits, GetMisses,
        ConnectionCount, TotalItems, TotalConnections, BytesRead, BytesWritten, MaxBytes
    }

    public class ServerStats
    {
        static readonly string[] Names = { "version", "uptime", "curr_items", "bytes", "cmd_set", "cmd_get", "get_hits", "get_misses",
            "curr_connections", "total_items", "total_connections", "bytes_read", "bytes_written", "limit_maxbytes" };
        readonly Dictionary<IPEndPoint, Dictionary<string, string>> servers;

        internal ServerStats(Dictionary<IPEndPoint, Dictionary<string, string>> servers)
        {
            this.servers = servers;
        }

        /// <summary>The item as the server sent it, or null when the server gave no statistics.</summary>
        public string GetRaw(IPEndPoint server, StatItem item)
        {
            Dictionary<string, string> stats;
            string value;
            return servers.TryGetValue(server, out stats) && stats.TryGetValue(Names[(int)item], out value) ? value : null;
        }
    }
}

namespace Enyim.Caching
{
    public class MemcachedClient : IDisposable
    {
        readonly MemcachedClientConfiguration configuration;

        public MemcachedClient(MemcachedClientConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public ServerStats Stats()
        {
            Dictionary<IPEndPoint, Dictionary<string, string>> servers = new Dictionary<IPEndPoint, Dictionary<string, string>>();
            foreach (IPEndPoint server in configuration.Servers)
            {
                try
                {
                    using (TcpClient client = new TcpClient(server.AddressFamily) { ReceiveTimeout = 2000, SendTimeout = 2000 })
                    {
                        client.Connect(server);
                        StreamReader reader = new StreamReader(client.GetStream());
                        StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n" };
                        writer.WriteLine("stats");
                        writer.Flush();
                        Dictionary<string, string> stats = new Dictionary<string, string>();
                        for (string line; (line = reader.ReadLine()) != null && line != "END"; )
                        {
                            string[] parts = line.Split(new[] { ' ' }, 3);
                            if (parts.Length == 3 && parts[0] == "STAT")
                                stats[parts[1]] = parts[2];
                        }
                        servers[server] = stats;
                    }
                }
                catch (Exception e) when (e is SocketException || e is IOException)
                {
                    // No answer: no statistics for this server.
                }
            }
            return new ServerStats(servers);
        }

        public void Dispose()
        {
        }
    }
}
