/*
 * Reads the newest five messages across all of one server's applications and collects every past
 * message as the set to wait for. It then builds a search engine over a collection that only gets
 * the connection afterwards, polls until each collected message is indexed, and prints the search
 * hits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Winify.Gotify;
using Winify.Searching;
using Winify.Servers;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe &lt;server url&gt; &lt;user&gt; &lt;password&gt; &lt;search word&gt;
    /// Prints the newest messages over all applications of the server, indexes its messages and
    /// prints what a search for the word finds.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Needs four arguments; with fewer, reading args throws IndexOutOfRangeException.
            var connection = new GotifyConnection(new Server { Name = "example", Url = args[0], Username = args[1], Password = args[2] });
            var connections = new ObservableCollection<GotifyConnection>();

            Console.WriteLine("Newest messages:");
            await foreach (var (_, application, message) in new[] { connection }.RetrievePastMessagesByCount(5, CancellationToken.None))
            {
                Console.WriteLine($"  {message.Date:u} [{application.Name}] {message.Title}");
            }

            var messages = new List<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)>();
            await foreach (var item in new[] { connection }.RetrieveAllPastMessages(CancellationToken.None))
            {
                messages.Add(item);
            }

            using var cancellation = new CancellationTokenSource();
            using var searchEngine = new SearchEngine(new Winify.Configuration.Configuration { IndexStartMinutes = 0 }, connections, cancellation.Token);
            connections.Add(connection);
            Console.WriteLine($"Indexing {messages.Count} messages...");
            // Polls every 500 ms with no time limit, so a message that never gets indexed keeps
            // the program here.
            while (!messages.All(item => searchEngine.IsMessageIndexed(item.Item1, item.Item2, item.Item3)))
            {
                await Task.Delay(500);
            }

            Console.WriteLine($"Search for \"{args[3]}\":");
            // Progress reports go to a Progress with no handler and are dropped.
            await foreach (var (_, application, message) in searchEngine.SearchMessage("All", args[3], 10,
                               new Progress<(GotifyConnection, int, int)>(), CancellationToken.None))
            {
                Console.WriteLine($"  {message.Date:u} [{application.Name}] {message.Title}");
            }

            // Cancels the engine's token before the using declarations dispose the engine and then
            // the source.
            cancellation.Cancel();
        }
    }
}
