/*
 * Hosts a GotifyServer on a free loopback port and hands out GotifyConnection objects that point
 * at it. The server loads sample-data.json from beside the test assembly unless another data file
 * is given. Static helpers pick free ports and drain async sequences into lists, and ListProgress
 * records every reported value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Winify.Gotify;
using Winify.Servers;

namespace Winify.Tests
{
    /// <summary>
    /// Starts the Gotify stand-in with the sample data on a free port of this machine.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public static readonly string SampleData = Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "sample-data.json");

        readonly GotifyServer.GotifyServer _server;

        public StandIn(string dataFile = null)
        {
            Port = FreePort();
            _server = new GotifyServer.GotifyServer(Port, dataFile ?? SampleData);
        }

        public int Port { get; }

        /// <summary>
        /// Tests pass another name to get a second, separately named connection to the same server.
        /// </summary>
        public GotifyConnection Connect(string password = "secret", string name = "sample") =>
            new GotifyConnection(new Server { Name = name, Url = $"http://127.0.0.1:{Port}/", Username = "gotify", Password = password });

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped at once so
            // that number can be given to another listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static async Task<List<T>> ToList<T>(IAsyncEnumerable<T> items)
        {
            var list = new List<T>();
            await foreach (var item in items)
            {
                list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// Item3 is the message, so this returns the message ids in the order they were yielded.
        /// </summary>
        public static async Task<int[]> Ids(IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> items) =>
            (await ToList(items)).Select(item => item.Item3.Id).ToArray();

        public void Dispose() => _server.Dispose();
    }

    /// <summary>
    /// Collects what is reported, at once and on the reporting thread.
    /// </summary>
    public sealed class ListProgress<T> : IProgress<T>
    {
        public List<T> Items { get; } = new List<T>();

        public void Report(T value)
        {
            // Reports may arrive from other threads, so each add takes a lock on the list itself.
            lock (Items)
            {
                Items.Add(value);
            }
        }
    }
}
