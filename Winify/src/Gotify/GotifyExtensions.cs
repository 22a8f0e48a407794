/*
 * Extension methods that read messages from one or more Gotify connections as async streams of
 * (connection, application, message) tuples. Each method walks connections, then applications,
 * then each application's messages. Some yield messages as they are read. Others collect them in a
 * bag, sort them newest first with GotifyMessageDateComparer, and yield afterwards. All date
 * comparisons are done in UTC. The date-range methods take a preloaded application collection and
 * reload each entry, while the others list applications from the connection itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Winify.Gotify
{
    public static class GotifyExtensions
    {
        /// <summary>
        /// Looks for all messages between now and then. 
        /// Remarks: The order is not in chronological order (what you would expect), 
        /// but in reversed chronological order, unless ordered.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public static async IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> RetrieveMessagesBetweenDates(this GotifyConnection gotifyConnection, ConcurrentBag<GotifyApplication> gotifyApplications, DateTime now, DateTime then, IProgress<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> progress, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Both bounds are converted to UTC so that Local or Unspecified inputs compare against
            // message dates on one scale. Now is the upper bound and then is the lower. If then is
            // later than now, no message can fall in range, but only equal bounds throw.
            DateTime utcNow = TimeZoneInfo.ConvertTimeToUtc(now);
            DateTime utcThen = TimeZoneInfo.ConvertTimeToUtc(then);

            if (utcNow.Equals(utcThen))
                throw new ArgumentException($"Now and then dates have to be different.");

            ConcurrentBag<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> results = new ConcurrentBag<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)>();
            // Holds the ids of applications that have contributed at least one in-range message;
            // it decides when reading an application may stop.
            HashSet<int> foundApplications = new HashSet<int>();

            foreach (GotifyApplication gotifyApplicationWithoutImage in gotifyApplications)
            {
                // Each entry is reloaded through the connection, and a null result skips that
                // application entirely.
                GotifyApplication gotifyApplication = await gotifyConnection.RetrieveGotifyApplication(gotifyApplicationWithoutImage, cancellationToken);

                if (gotifyApplication == null)
                    continue;

                await foreach (var message in gotifyConnection.RetrieveGotifyApplicationMessages(gotifyApplication.Id, cancellationToken, 100, 0))
                {
                    // Progress is reported for every message read, before the range test, so it
                    // includes messages outside the range.
                    progress.Report((gotifyConnection, gotifyApplication, message));

                    DateTime utcDate = TimeZoneInfo.ConvertTimeToUtc(message.Date);

                    // Example in UTC: with now 12:00 and then 08:00, a message at 13:00 or 07:00
                    // is out of range, while one at 09:00 is kept.
                    if (utcDate > utcNow || utcDate < utcThen)
                    {
                        // An out-of-range message ends this application's loop only after the
                        // application has already matched once. Out-of-range messages seen before
                        // the first match are skipped and reading continues.
                        if (results.Any() && foundApplications.Contains(gotifyApplication.Id))
                            break;
                    }
                    else
                    {
                        if (!foundApplications.Contains(gotifyApplication.Id))
                            foundApplications.Add(gotifyApplication.Id);

                        results.Add((gotifyConnection, gotifyApplication, message));
                    }
                }
            }

            //order descending
            var resultsArray = results.ToArray();
            // The bag's ToArray order is not defined, so this sort alone sets the output order,
            // newest first. Messages with equal dates may come out in either order.
            Array.Sort(resultsArray, GotifyMessageDateComparer);

            foreach (var (connection, application, message) in resultsArray)
            {
                // Cancellation is checked here because this loop makes no awaited calls that would
                // observe the token.
                cancellationToken.ThrowIfCancellationRequested();

                yield return (connection, application, message);
            }
        }

        /// <summary>
        /// Looks for all messages between now and then without progress on every message.
        /// See remarks: 
        /// Remarks: The order is not in chronological order (what you would expect), 
        /// but in reversed chronological order, unless ordered.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public static async IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> RetrieveMessagesBetweenDates(this GotifyConnection gotifyConnection, ConcurrentBag<GotifyApplication> gotifyApplications, DateTime now, DateTime then, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // These are the same steps as the overload above, except that no progress is reported,
            // so changes to the range or stop rule belong in both.
            DateTime utcNow = TimeZoneInfo.ConvertTimeToUtc(now);
            DateTime utcThen = TimeZoneInfo.ConvertTimeToUtc(then);

            if (utcNow.Equals(utcThen))
                throw new ArgumentException($"Now and then dates have to be different.");

            ConcurrentBag<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> results = new ConcurrentBag<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)>();
            HashSet<int> foundApplications = new HashSet<int>();

            foreach (GotifyApplication gotifyApplicationWithoutImage in gotifyApplications)
            {
                GotifyApplication gotifyApplication = await gotifyConnection.RetrieveGotifyApplication(gotifyApplicationWithoutImage, cancellationToken);

                if (gotifyApplication == null)
                    continue;

                await foreach (var message in gotifyConnection.RetrieveGotifyApplicationMessages(gotifyApplication.Id, cancellationToken, 100, 0))
                {
                    DateTime utcDate = TimeZoneInfo.ConvertTimeToUtc(message.Date);

                    if (utcDate > utcNow || utcDate < utcThen)
                    {
                        if (results.Any() && foundApplications.Contains(gotifyApplication.Id))
                            break;
                    }
                    else
                    {
                        if (!foundApplications.Contains(gotifyApplication.Id))
                            foundApplications.Add(gotifyApplication.Id);

                        results.Add((gotifyConnection, gotifyApplication, message));
                    }
                }
            }

            //order descending
            var resultsArray = results.ToArray();
            Array.Sort(resultsArray, GotifyMessageDateComparer);

            foreach (var (connection, application, message) in resultsArray)
            {
                // Checked per yielded item, since the sorted array is walked without further
                // awaited calls.
                cancellationToken.ThrowIfCancellationRequested();

                yield return (connection, application, message);
            }
        }

        /// <summary>
        /// Streams messages newer than the current UTC time minus hours, in the order they are
        /// read, without any sorting across applications.
        /// </summary>
        public static async IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> RetrievePastMessagesByHours(this IEnumerable<GotifyConnection> gotifyConnections, int hours, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            DateTime now = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
            TimeSpan timeSpan = TimeSpan.FromHours(hours);

            foreach (var gotifyConnection in gotifyConnections)
            {
                await foreach (GotifyApplication gotifyApplication in gotifyConnection.RetrieveGotifyApplications(cancellationToken))
                {
                    await foreach (var message in gotifyConnection.RetrieveGotifyApplicationMessages(gotifyApplication.Id, cancellationToken, 100, 0))
                    {
                        // Example: hours 2 at 12:00 UTC gives a cutoff of 10:00. A 10:30 message
                        // is yielded, and the first message older than 10:00 ends that
                        // application, so later messages from it are not read.
                        if (TimeZoneInfo.ConvertTimeToUtc(message.Date) >= now - timeSpan)
                            yield return (gotifyConnection, gotifyApplication, message);
                        else
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Streams every message of every application on every connection, with no filtering or
        /// sorting.
        /// </summary>
        public static async IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> RetrieveAllPastMessages(this IEnumerable<GotifyConnection> gotifyConnections, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var gotifyConnection in gotifyConnections)
            {
                // Checked once per connection; the token is also passed into the application and
                // message reads.
                cancellationToken.ThrowIfCancellationRequested();

                await foreach (GotifyApplication gotifyApplication in gotifyConnection.RetrieveGotifyApplications(cancellationToken))
                {
                    await foreach (var message in gotifyConnection.RetrieveGotifyApplicationMessages(gotifyApplication.Id, cancellationToken, 100, 0))
                    {
                        yield return (gotifyConnection, gotifyApplication, message);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers messages from all connections and yields the newest count of them overall.
        /// </summary>
        public static async IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> RetrievePastMessagesByCount(this IEnumerable<GotifyConnection> gotifyConnections, int count, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ConcurrentBag<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> results = new();

            foreach (var gotifyConnection in gotifyConnections)
            {
                cancellationToken.ThrowIfCancellationRequested();

                await foreach (GotifyApplication gotifyApplication in gotifyConnection.RetrieveGotifyApplications(cancellationToken))
                {
                    // A fresh per-application cap means each application adds at most count
                    // messages to the bag.
                    int current = count;

                    await foreach (var message in gotifyConnection.RetrieveGotifyApplicationMessages(gotifyApplication.Id, cancellationToken, 100, 0))
                    {
                        results.Add((gotifyConnection, gotifyApplication, message));

                        // With count 0 or negative, the pre-decrement never reaches zero, so no
                        // per-application cap applies.
                        if (--current == 0)
                            break;
                    }
                }
            }

            var resultsArray = results.ToArray();
            // Example: count 3 with two applications of 5 messages each gathers 3 from each. The 6
            // gathered messages are sorted newest first and the first 3 are yielded.
            Array.Sort(resultsArray, GotifyMessageDateComparer);

            foreach (var (connection, application, message) in resultsArray)
            {
                cancellationToken.ThrowIfCancellationRequested();

                yield return (connection, application, message);

                // This decrements the parameter itself as the overall limit. With count 0 or below
                // it never breaks and every gathered message is yielded.
                if (--count == 0)
                    break;
            }
        }

        /// <summary>
        /// Streams up to count messages per application in read order, unsorted; a count of 0 or
        /// below sets no limit.
        /// </summary>
        public static async IAsyncEnumerable<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)> RetrieveMessagesEachApplicationByCount(this IEnumerable<GotifyConnection> gotifyConnections, int count, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var gotifyConnection in gotifyConnections)
            {
                cancellationToken.ThrowIfCancellationRequested();

                await foreach (GotifyApplication gotifyApplication in gotifyConnection.RetrieveGotifyApplications(cancellationToken))
                {
                    int current = count;

                    await foreach (var message in gotifyConnection.RetrieveGotifyApplicationMessages(gotifyApplication.Id, cancellationToken, 100, 0))
                    {
                        yield return (gotifyConnection, gotifyApplication, message);

                        if (--current == 0)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The arguments are swapped so that sorting is descending. For example, x at 10:00 and y
        /// at 11:00 returns 1, which places y before x.
        /// </summary>
        public static int GotifyMessageDateComparer((GotifyConnection, GotifyApplication, GotifyMessageIncoming) x, (GotifyConnection, GotifyApplication, GotifyMessageIncoming) y)
           => TimeZoneInfo.ConvertTimeToUtc(y.Item3.Date).CompareTo(TimeZoneInfo.ConvertTimeToUtc(x.Item3.Date));
    }
}
