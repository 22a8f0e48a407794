/*
 * Checks that ScheduledContinuation runs an action after a delay given as a TimeSpan or in
 * milliseconds, optionally with an argument or a task scheduler. It also checks that a new
 * Schedule replaces a pending one and that the caller's token stops the action. Actions log
 * strings into a blocking collection, which Next waits on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Winify.Utilities;
using Xunit;

namespace Winify.Tests
{
    public class ScheduledContinuationTests
    {
        readonly ScheduledContinuation _continuation = new ScheduledContinuation();
        readonly BlockingCollection<string> _ran = new BlockingCollection<string>();

        /// <summary>
        /// Waits up to 3 s by default; null means nothing ran in that time.
        /// </summary>
        string Next(int milliseconds = 3000) => _ran.TryTake(out var item, milliseconds) ? item : null;

        [Fact]
        public void RunsAfterTheDelay()
        {
            var watch = Stopwatch.StartNew();
            _continuation.Schedule(TimeSpan.FromMilliseconds(200), () => _ran.Add("timespan"), CancellationToken.None);
            Assert.Equal("timespan", Next());
            // Allows 10 ms under the 200 ms delay.
            Assert.True(watch.ElapsedMilliseconds >= 190);

            watch.Restart();
            _continuation.Schedule(200, () => _ran.Add("milliseconds"), CancellationToken.None);
            Assert.Equal("milliseconds", Next());
            Assert.True(watch.ElapsedMilliseconds >= 190);
        }

        [Fact]
        public void SchedulingAgainCancelsThePendingAction()
        {
            _continuation.Schedule(TimeSpan.FromMilliseconds(300), () => _ran.Add("first"), CancellationToken.None);
            _continuation.Schedule(TimeSpan.FromMilliseconds(300), () => _ran.Add("second"), CancellationToken.None);

            // Only the second action runs; waiting 600 ms more, twice the delay, shows the first
            // was dropped.
            Assert.Equal("second", Next());
            Assert.Null(Next(600));
        }

        [Fact]
        public void SchedulerFormsRunOnTheGivenScheduler()
        {
            var scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;

            // TaskScheduler.Current inside the action tells whether it ran on the exclusive
            // scheduler of the fresh pair.
            _continuation.Schedule(TimeSpan.FromMilliseconds(50), () => _ran.Add($"{TaskScheduler.Current == scheduler}"), scheduler, CancellationToken.None);
            Assert.Equal("True", Next());

            _continuation.Schedule(TimeSpan.FromMilliseconds(50), "argument", argument => _ran.Add($"{argument} {TaskScheduler.Current == scheduler}"), scheduler, CancellationToken.None);
            Assert.Equal("argument True", Next());
        }

        [Fact]
        public void ArgumentIsHandedToTheAction()
        {
            _continuation.Schedule(TimeSpan.FromMilliseconds(50), "argument", argument => _ran.Add(argument), CancellationToken.None);

            Assert.Equal("argument", Next());
        }

        [Fact]
        public void CancelledOutsideTokenStopsTheAction()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                _continuation.Schedule(TimeSpan.FromMilliseconds(200), () => _ran.Add("cancelled"), cancellation.Token);
                cancellation.Cancel();

                // Cancelled right after scheduling; 600 ms, three times the delay, passes with no
                // run.
                Assert.Null(Next(600));
            }
        }
    }
}
