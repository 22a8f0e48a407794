using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Winify.Gotify;
using Xunit;
using static Winify.Tests.StandIn;

namespace Winify.Tests
{
    /// <summary>
    /// Past messages read through GotifyConnection from the Gotify stand-in with the sample data:
    /// applications 1 (messages 6, 3, 1), 2 (7, 4, 2) and 3 (5), one message a day or so.
    /// </summary>
    public sealed class GotifyTests : IDisposable
    {
        readonly StandIn _standIn = new StandIn();
        readonly GotifyConnection _connection;
        /// <summary>
        /// Then is the earlier date, yet it is passed second; with the sample data, messages 3 to 6
        /// fall between the two.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 5, 12, 0, 0, DateTimeKind.Utc);
        static readonly DateTime Then = new DateTime(2026, 12, 2, 0, 0, 0, DateTimeKind.Utc);

        public GotifyTests() => _connection = _standIn.Connect();

        async Task<ConcurrentBag<GotifyApplication>> Applications() =>
            new ConcurrentBag<GotifyApplication>(await ToList(_connection.RetrieveGotifyApplications(CancellationToken.None)));

        [Fact]
        public async Task BetweenDatesWithProgressReportsEveryScannedMessageAndSortsNewestFirst()
        {
            var progress = new ListProgress<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)>();

            // The result is newest first across applications, while progress sees all seven
            // messages as they are scanned, including those outside the range.
            var ids = await Ids(_connection.RetrieveMessagesBetweenDates(await Applications(), Now, Then, progress, CancellationToken.None));

            Assert.Equal(new[] { 6, 5, 4, 3 }, ids);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, progress.Items.Select(item => item.Item3.Id).OrderBy(id => id));
            // Dates of mixed kinds, UTC and local, must throw ArgumentException, even with no
            // applications to scan.
            await Assert.ThrowsAsync<ArgumentException>(() => Ids(_connection.RetrieveMessagesBetweenDates(
                new ConcurrentBag<GotifyApplication>(), Now, Now.ToLocalTime(), progress, CancellationToken.None)));
        }

        [Fact]
        public async Task BetweenDatesWithoutProgress()
        {
            var ids = await Ids(_connection.RetrieveMessagesBetweenDates(await Applications(), Now, Then, CancellationToken.None));

            Assert.Equal(new[] { 6, 5, 4, 3 }, ids);
        }

        [Fact]
        public async Task PastHoursKeepsEachApplicationsMessagesUpToTheFirstOlderOne()
        {
            // Counts the hours back to 10:00 UTC on 4 December, truncated and plus one, so the
            // window always reaches a little past that time; for example, 26.5 hours gives 27.
            var hours = (int)(DateTime.UtcNow - new DateTime(2026, 12, 4, 10, 0, 0, DateTimeKind.Utc)).TotalHours + 1;

            var ids = await Ids(new[] { _connection }.RetrievePastMessagesByHours(hours, CancellationToken.None));

            // One message per application, in application order 1, 2, 3.
            Assert.Equal(new[] { 6, 7, 5 }, ids);
        }

        [Fact]
        public async Task AllPastMessagesByApplicationNewestFirst()
        {
            var ids = await Ids(new[] { _connection }.RetrieveAllPastMessages(CancellationToken.None));

            // No date limit: each application in server order, newest first.
            Assert.Equal(new[] { 6, 3, 1, 7, 4, 2, 5 }, ids);
        }

        [Fact]
        public async Task NewestCountOverAllApplications()
        {
            var ids = await Ids(new[] { _connection }.RetrievePastMessagesByCount(3, CancellationToken.None));

            // The count is taken over the applications merged newest first, so app 2's message 7
            // leads.
            Assert.Equal(new[] { 7, 6, 5 }, ids);
        }

        [Fact]
        public async Task NewestCountOfEachApplication()
        {
            var ids = await Ids(new[] { _connection }.RetrieveMessagesEachApplicationByCount(2, CancellationToken.None));

            // Two from each application in turn; app 3 has only message 5.
            Assert.Equal(new[] { 6, 3, 7, 4, 5 }, ids);
        }

        [Fact]
        public async Task MessagesFollowThePagingPastOnePage()
        {
            // A limit of 1 makes each message its own page, so three requests follow the next
            // links.
            var messages = await ToList(_connection.RetrieveGotifyApplicationMessages(1, CancellationToken.None, 1));

            Assert.Equal(new[] { 6, 3, 1 }, messages.Select(message => message.Id));
        }

        [Fact]
        public async Task MissingApplicationOrMessageGivesNullAndIsSkipped()
        {
            Assert.Null(await _connection.RetrieveGotifyApplication(99, CancellationToken.None));
            // Message 2 is in application 2. App 1's query below id 3 returns its message 1, which
            // the id check rejects.
            Assert.Null(await _connection.RetrieveGotifyApplicationMessage(1, 2, CancellationToken.None));
            Assert.Equal("Backup finished", (await _connection.RetrieveGotifyApplicationMessage(1, 3, CancellationToken.None)).Title);

            var applications = new ConcurrentBag<GotifyApplication> { new GotifyApplication { Id = 99 }, new GotifyApplication { Id = 3 } };
            var progress = new ListProgress<(GotifyConnection, GotifyApplication, GotifyMessageIncoming)>();
            Assert.Equal(new[] { 5 }, await Ids(_connection.RetrieveMessagesBetweenDates(applications, Now, Then, progress, CancellationToken.None)));
            Assert.Equal(new[] { 5 }, await Ids(_connection.RetrieveMessagesBetweenDates(applications, Now, Then, CancellationToken.None)));
        }

        [Fact]
        public async Task WrongPasswordGivesNothing()
        {
            // Every request gets 401, which the connection turns into null: no applications, hence
            // no messages, and a null lookup.
            var connection = _standIn.Connect("wrong");

            Assert.Empty(await Ids(new[] { connection }.RetrieveAllPastMessages(CancellationToken.None)));
            Assert.Null(await connection.RetrieveGotifyApplication(1, CancellationToken.None));
        }

        public void Dispose() => _standIn.Dispose();
    }
}
