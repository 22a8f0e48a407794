/*
 * Handles a failed background Lucene merge by logging its exception as an error through Serilog,
 * in place of the base handling.
 */
using Serilog;

namespace Winify.Searching
{
    using System;
    using Lucene.Net.Index;

    public class LoggingConcurrentMergeScheduler : ConcurrentMergeScheduler
    {
        protected override void HandleMergeException(Exception exception)
        {
            Log.Error(exception, "Lucene merge failed");
        }
    }
}
