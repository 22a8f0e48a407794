/*
 * Tests SearchEngine by feeding it messages fetched from a StandIn server through GotifyConnection
 * objects and then querying the index. Each test starts from a freshly deleted index folder, with
 * one connection in an observable collection that the engine is given, and with an engine built by
 * Start. IndexAll pushes every past message of a connection through IndexMessage. Search flattens
 * the hits into server name, application id, application name and message id so they can be
 * compared. The restart test replaces _engine, so Dispose always releases whichever engine is
 * current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Winify.Gotify;
using Winify.Searching;
using Xunit;
using static Winify.Tests.StandIn;

namespace Winify.Tests
{
    /// <summary>
    /// SearchEngine on the index folder of this user, joined to GotifyConnections to the stand-in,
    /// with OCR through Tesseract and Magick.NET and the user32 stand-in for idle time.
    /// </summary>
    public sealed class SearchEngineTests : IDisposable
    {
        readonly StandIn _standIn = new StandIn();
        readonly GotifyConnection _connection;
        readonly ObservableCollection<GotifyConnection> _connections = new ObservableCollection<GotifyConnection>();
        readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Not readonly because AnIndexIsReopenedAfterARestart replaces it with a second engine on
        /// the same folder.
        /// </summary>
        SearchEngine _engine;

        public SearchEngineTests()
        {
            // The index folder is deleted before the engine opens it, so hits left by earlier runs
            // or other tests cannot reach the assertions.
            if (Directory.Exists(Constants.SearchIndexDirectory))
            {
                Directory.Delete(Constants.SearchIndexDirectory, true);
            }

            _connection = _standIn.Connect();
            _connections.Add(_connection);
            _engine = Start();
        }

        /// <summary>
        /// Every engine built here gets IndexStartMinutes set to 0 and the fixture's token, so the
        /// single Cancel in Dispose also reaches a restarted engine.
        /// </summary>
        SearchEngine Start() =>
            new SearchEngine(new Configuration.Configuration { IndexStartMinutes = 0 }, _connections, _cancellation.Token);

        /// <summary>
        /// Messages are indexed one at a time, each IndexMessage awaited before the next, so a
        /// search made after this returns sees every message of that connection.
        /// </summary>
        async Task IndexAll(GotifyConnection connection)
        {
            await foreach (var (_, application, message) in new[] { connection }.RetrieveAllPastMessages(CancellationToken.None))
            {
                await _engine.IndexMessage(connection, application, message, CancellationToken.None);
            }
        }

        /// <summary>
        /// A throwaway ListProgress is used when the caller passes none; hits become plain tuples
        /// so Assert.Equal compares the sequences by value.
        /// </summary>
        async Task<(string server, int application, string applicationName, int message)[]> Search(string server, string text, int count = 10,
            ListProgress<(GotifyConnection, int, int)> progress = null) =>
            (await ToList(_engine.SearchMessage(server, text, count, progress ?? new ListProgress<(GotifyConnection, int, int)>(), CancellationToken.None)))
            .Select(hit => (hit.connection.Server.Name, hit.application.Id, hit.application.Name, hit.message.Id)).ToArray();

        [Fact]
        public async Task AddingAConnectionIndexesEveryMessageInTheBackground()
        {
            // A second connection to the same server under another name; adding it to _connections
            // is the only trigger here, since no IndexMessage call is made.
            var connection = _standIn.Connect(name: "added");
            var indexed = new ConcurrentDictionary<int, MessageIndexedEventArgs>();
            _engine.MessageIndexed += (sender, e) => indexed[e.Message.Id] = e;

            _connections.Add(connection);

            // Polls every 100 ms for at most 1200 rounds, about two minutes, and leaves early once
            // seven distinct message ids have been reported.
            for (var wait = 0; indexed.Count < 7 && wait < 1200; wait++)
            {
                await Task.Delay(100);
            }

            // Keys are message ids, so a message reported twice still counts once, and sorting
            // makes the check independent of the order of indexing.
            Assert.Equal(Enumerable.Range(1, 7), indexed.Keys.OrderBy(id => id));
            Assert.All(indexed.Values, e =>
                Assert.True(_engine.IsMessageIndexed(connection, e.Application, e.Message)));
        }

        [Fact]
        public async Task MarkdownImagesAreReadByOcrFromDataAndHttp()
        {
            var application = new GotifyApplication { Id = 3, Name = "Notes" };
            // The text of message 5 ends in a Markdown image whose source is base64 data, which
            // the decoding further down relies on.
            var message = await _connection.RetrieveGotifyApplicationMessage(3, 5, CancellationToken.None);
            await _engine.IndexMessage(_connection, application, message, CancellationToken.None);
            Assert.Equal(new[] { 5 }, (await Search("All", "pelican")).Select(hit => hit.message));
            Assert.Equal(new[] { 5 }, (await Search("All", "whiteboard meeting")).Select(hit => hit.message));

            // Keeps what follows the last comma and drops the closing parenthesis, so
            // '![x](data:image/png;base64,AAAA)' gives 'AAAA'.
            var image = Convert.FromBase64String(message.Message.Split(',').Last().TrimEnd(')'));
            var listener = new HttpListener();
            var port = FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The thread answers exactly one request with the decoded bytes and then ends, so a
            // second fetch of the image would get no reply.
            new Thread(() =>
            {
                var context = listener.GetContext();
                context.Response.ContentType = "image/png";
                context.Response.OutputStream.Write(image, 0, image.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();
            // The new text no longer holds the data image, so a later hit on 'pelican' has to come
            // from the image served over HTTP.
            message.Message = $"Photo of the meeting whiteboard: ![whiteboard](http://127.0.0.1:{port}/whiteboard.png)";

            await _engine.IndexMessage(_connection, application, message, CancellationToken.None);
            // The listener is closed only after IndexMessage has returned, so the image must be
            // fetched during indexing.
            listener.Close();

            Assert.Equal(new[] { 5 }, (await Search("All", "pelican")).Select(hit => hit.message));
        }

        [Fact]
        public async Task SearchMatchesEveryWordFiltersByServerAndSortsNewestFirst()
        {
            // 'mirror site' points at the same server and data, so its messages have the same ids
            // as the first connection's, and only the server name tells them apart.
            var mirror = _standIn.Connect(name: "mirror site");
            _connections.Add(mirror);
            await IndexAll(_connection);
            var progress = new ListProgress<(GotifyConnection, int, int)>();

            // Every query word must match, so messages 3 and 1 are hit but message 6, found by
            // 'backup' alone below, is not; the hits come in descending order.
            Assert.Equal(new[] { ("sample", 1, "Backups", 3), ("sample", 1, "Backups", 1) }, await Search("All", "backup finished", 10, progress));
            // Progress receives one item per hit, in hit order, and the third field equals the
            // message id.
            Assert.Equal(new[] { 3, 1 }, progress.Items.Select(item => item.Item3));
            // An empty server name still returns the hits of the one connection indexed so far.
            Assert.Equal(new[] { 6, 3, 1 }, (await Search("", "backup")).Select(hit => hit.message));
            // The count limit is applied after sorting, so the newest match, 6, is the only hit
            // left.
            Assert.Equal(new[] { 6 }, (await Search("All", "backup", 1)).Select(hit => hit.message));
            Assert.Empty(await Search("All", "of an"));

            await IndexAll(mirror);
            // Filtering by server name keeps only the hit from 'mirror site', although both
            // connections hold the same certificate message.
            Assert.Equal(new[] { "mirror site" }, (await Search("mirror site", "certificate")).Select(hit => hit.server));
            // Under All that message is found once per connection, which gives 2.
            Assert.Equal(2, (await Search("All", "certificate")).Length);
        }

        [Fact]
        public async Task TrashIndexEmptiesTheIndex()
        {
            await IndexAll(_connection);

            // TrashIndex is synchronous, so the search right after it already sees an empty index.
            _engine.TrashIndex(CancellationToken.None);

            Assert.Empty(await Search("All", "backup"));
        }

        [Fact]
        public async Task AnIndexIsReopenedAfterARestart()
        {
            await IndexAll(_connection);
            // The first engine is disposed before the second is created on the same folder, so the
            // hits below can only come from what was written to disk.
            _engine.Dispose();

            _engine = Start();

            Assert.Equal(new[] { 7, 4 }, (await Search("sample", "web server")).Select(hit => hit.message));
        }

        public void Dispose()
        {
            _engine.Dispose();
            _cancellation.Cancel();
            _standIn.Dispose();
        }
    }
}
