/*
 * Indexes Gotify messages into a local Lucene full-text index and searches it. Text comes from the
 * message fields and, for Markdown messages, also from OCR of embedded or linked images.
 * Connections added to the watched collection flow through a four-stage dataflow pipeline (server,
 * application, already-indexed check, index), and three of those stages wait until the user is
 * idle and system CPU is low. Every use of the IndexWriter is serialized by _indexGate together
 * with the IndexWriterIsCoherent flag. An exception in the indexing stage marks the index
 * incoherent and schedules RebuildIndex, which reopens or recreates the index and retries until it
 * succeeds or is cancelled. Commits and merges are deferred to a scheduled CommitOptimize, while
 * lookups and searches read the writer's uncommitted changes through near-real-time readers.
 */
using HtmlAgilityPack;
using ImageMagick;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Markdig;
using Tesseract;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Winify.Gotify;
using Winify.Utilities;
using Toasts;
using System.ComponentModel;
using System.Collections.Immutable;
using System.Runtime.Caching;
using Directory = System.IO.Directory;


namespace Winify.Searching
{
    /// <summary>
    /// Owns the Tesseract engine, the Lucene directory and writer, and the pipeline links, and
    /// releases them in Dispose. The analyzer and HttpClient are static, so each new instance
    /// replaces the ones a previous instance created.
    /// </summary>
    public class SearchEngine : IDisposable
    {
        /// <summary>
        /// Win32 call that fills LASTINPUTINFO with the tick count of the session's last keyboard
        /// or mouse input. It needs cbSize set beforehand, which the LASTINPUTINFO constructor
        /// does. Only GetLastInputTimeMilliseconds uses it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>
        /// Raised by IndexMessage after a document is written to the writer but before the delayed
        /// commit. It runs on whichever thread ran IndexMessage, usually a pipeline thread, so
        /// handlers that touch UI must marshal themselves.
        /// </summary>
        public event EventHandler<MessageIndexedEventArgs> MessageIndexed;


        /// <summary>
        /// A single engine loaded with every language found in tessdata and shared by all OCR
        /// calls, which is why GetImageText uses it only while holding _tesseractSemaphoreSlim.
        /// </summary>
        private TesseractEngine _tesseractEngine;
        private FSDirectory _indexDirectory;
        /// <summary>
        /// Replaced by RebuildIndex, and set to null when a rebuild fails or on Dispose. Every user
        /// checks it for null while holding _indexGate.
        /// </summary>
        private IndexWriter _indexWriter;
        /// <summary>
        /// Static and reassigned by every constructor call. RebuildIndex reuses it for the new
        /// writer instead of creating another.
        /// </summary>
        private static StandardAnalyzer _standardAnalyzer;
        private Winify.Configuration.Configuration _configuration;
        /// <summary>
        /// Static client used to download http and https images for OCR. Dispose disposes it and
        /// nulls it.
        /// </summary>
        private static HttpClient _httpClient;
        /// <summary>
        /// Single-slot lock around _indexWriter, _indexDirectory and IndexWriterIsCoherent.
        /// Indexing, lookup, search, commit, trash, rebuild and dispose each take it before
        /// touching them.
        /// </summary>
        private readonly SemaphoreSlim _indexGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes use of _tesseractEngine between concurrent GetImageText calls and Dispose.
        /// </summary>
        private SemaphoreSlim _tesseractSemaphoreSlim;
        /// <summary>
        /// Runs delayed work: the commit a minute after indexing, the rebuild a second after
        /// coherence is lost, and the 30-second rebuild retries. RebuildIndex replaces this
        /// instance with a fresh one.
        /// </summary>
        private ScheduledContinuation _indexerCommitScheduledContinuation;
        /// <summary>
        /// Loads the OCR engine and opens the index, deciding whether to append to the existing
        /// index or create a fresh one. The public constructor chains here before wiring up
        /// configuration and the pipeline.
        /// </summary>
        private SearchEngine()
        {
            _indexerCommitScheduledContinuation = new ScheduledContinuation();
            _tesseractSemaphoreSlim = new SemaphoreSlim(1, 1);
            _httpClient = new HttpClient();


            if (!Directory.Exists(Constants.UserApplicationDirectory))
            {
                Directory.CreateDirectory(Constants.UserApplicationDirectory);
            }

            // Keys are image src strings and values are OCR text. Entries are added only after OCR
            // succeeds, so a failed image is tried again the next time it is seen.
            _urlImageCache = new MemoryCache("UrlImageCache", null);

            var tessDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata");
            var trainedLanguages = new List<string>();
            // A language is taken from each file directly inside tessdata whose name is exactly
            // <language>.traineddata. For example, eng.traineddata yields eng, while
            // eng.best.traineddata splits into three parts and is only logged as invalid.
            foreach (string file in Directory.GetFiles(tessDataPath, "*.traineddata",
                         SearchOption.TopDirectoryOnly))
            {
                var fileParts = Path.GetFileName(file).Split('.');
                if (fileParts != null && fileParts.Length == 2)
                {
                        var language = fileParts[0];
                        if (string.Equals(fileParts[1], "traineddata", StringComparison.OrdinalIgnoreCase))
                        {
                            trainedLanguages.Add(language);
                            Log.Information("Loading " + language + " for Tesseract detection.");
                            continue;
                        }
                }
               
                Log.Warning("File " + file + " looks like invalid Tesseract OCR train data.");
            }

            // Tesseract accepts several languages joined with '+', so files for eng and deu
            // produce the string eng+deu.
            var tessLanguage = String.Join("+", trainedLanguages);

            _tesseractEngine = new TesseractEngine(tessDataPath,
                tessLanguage,
                EngineMode.Default);
            
            if (!Directory.Exists(Constants.SearchIndexDirectory))
            {
                Directory.CreateDirectory(Constants.SearchIndexDirectory);
            }

            _indexDirectory = FSDirectory.Open(Constants.SearchIndexDirectory);
            // createNew stays false only if the existing index opens, holds at least one document
            // and uses no field name outside Constants.FIELDS. Any exception, including a missing
            // or unreadable index, lands in the catch and sets it to true.
            var createNew = false;
            try
            {
                using (var indexReader = DirectoryReader.Open(_indexDirectory))
                {
                    if (indexReader.NumDocs <= 0)
                    {
                        // An empty index is treated like an unusable one and recreated.
                        throw new ArgumentException();
                    }
                    var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var fieldNames = MultiFields.GetMergedFieldInfos(indexReader).Select(fieldInfo => fieldInfo.Name);
                    fields.UnionWith(fieldNames);
                    var knownFields =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Every public field of Constants.FIELDS is read by reflection as a static
                    // value, so adding a field there is enough to make it known here.
                    var constantFields = typeof(Constants.FIELDS).GetFields();
                    foreach (var constantField in constantFields)
                    {
                        var fieldName = $"{constantField.GetValue(null)}";
                        knownFields.Add(fieldName);
                    }

                    var overlap = fields.Intersect(knownFields);
                    // The index is kept only if every field name in it is known, compared ignoring
                    // case. With index fields {A, B, X} where X is unknown, the intersection has
                    // two entries against three, so the index is recreated.
                    if (overlap.Count() != fields.Count)
                    {
                        throw new ArgumentException();
                    }
                }
            }
            catch
            {
                createNew = true;
            }

            _standardAnalyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
            // OpenMode.CREATE discards any existing segments, and APPEND keeps them.
            _indexWriter =
                new IndexWriter(_indexDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, _standardAnalyzer) { OpenMode = createNew ? OpenMode.CREATE : OpenMode.APPEND, MergeScheduler = new LoggingConcurrentMergeScheduler() });
            // Besides a verified rebuild, this is the only place where the flag becomes true.
            IndexWriterIsCoherent = true;
        }

        /// <summary>
        /// Public entry point. It runs the private constructor, subscribes to configuration and
        /// connection changes, and builds the indexing pipeline.
        /// </summary>
        public SearchEngine(Winify.Configuration.Configuration configuration,
            ObservableCollection<GotifyConnection> gotifyConnections, CancellationToken cancellationToken)
            : this()
        {
            _configuration = configuration;
            _configuration.PropertyChanged += _configuration_PropertyChanged;
            // Cached OCR text expires after ImageCacheMinutes without being read. The policy is
            // rebuilt whenever the configuration changes.
            _cacheItemPolicy =
                new CacheItemPolicy()
                {
                    SlidingExpiration = TimeSpan.FromMinutes(_configuration.ImageCacheMinutes)
                };
            _gotifyConnections = gotifyConnections;
            // Connections already in the collection at this point are not queued. Only later Add
            // notifications feed _indexServerMessagesBufferBlock, and SearchMessage also resolves
            // its hits against this collection.
            _gotifyConnections.CollectionChanged += _gotifyConnections_CollectionChanged;
            SetupBackgroundIndexingPipeline(cancellationToken);
        }

        /// <summary>
        /// Tears down in an order that keeps running work away from freed objects. It unsubscribes,
        /// unlinks the pipeline, takes the index gate, frees the Lucene objects, frees Tesseract
        /// under its own lock, then frees the HTTP client and scheduler, and finally releases and
        /// disposes the gate.
        /// </summary>
        public void Dispose()
        {
            _gotifyConnections.CollectionChanged -= _gotifyConnections_CollectionChanged;
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= _configuration_PropertyChanged;
            }

            // Disposing each link detaches a buffer from its action block, so items still buffered
            // are no longer delivered. The blocks themselves are not completed here.
            while (_indexServerMessageLinks.TryTake(out var link))
            {
                link.Dispose();
            }

            
            try
            {
                // Wait blocks until any gated indexing, lookup or commit has finished. The flag is
                // cleared in finally, so later code treats the writer as unusable even if Wait
                // throws.
                _indexGate.Wait();
            }
            catch { /* ignore */ }
            finally
            {
                IndexWriterIsCoherent = false;
            }

            try
            {
                if (_indexWriter != null)
                {
                    _indexWriter.Dispose();
                    _indexWriter = null;
                }

                if (_standardAnalyzer != null)
                {
                    _standardAnalyzer.Dispose();
                    _standardAnalyzer = null;
                }

                if (_indexDirectory != null)
                {
                    _indexDirectory.Dispose();
                    _indexDirectory = null;
                }

                // Taken so that no OCR is running on the engine while it is disposed.
                _tesseractSemaphoreSlim.Wait();
                if (_tesseractEngine != null)
                {
                    _tesseractEngine.Dispose();
                    _tesseractEngine = null;
                }
                _tesseractSemaphoreSlim.Release();

                if (_httpClient != null)
                {
                    _httpClient.Dispose();
                    _httpClient = null;
                }

                _indexerCommitScheduledContinuation?.Dispose();
                _indexerCommitScheduledContinuation = null;
            }
            finally
            {
                // If the earlier Wait threw, the gate was never taken and Release can throw
                // SemaphoreFullException. That exception is swallowed so the gate still gets
                // disposed.
                try { _indexGate.Release(); } catch { }
                _indexGate.Dispose();
            }
        }

        /// <summary>
        /// Replaced as a whole on each configuration change. Items already in the cache keep the
        /// policy they were stored with.
        /// </summary>
        CacheItemPolicy _cacheItemPolicy;
        private MemoryCache _urlImageCache;

        /// <summary>
        /// Any property change, not only ImageCacheMinutes, builds a fresh policy from the current
        /// value.
        /// </summary>
        private void _configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _cacheItemPolicy =
                new CacheItemPolicy()
                {
                    SlidingExpiration = TimeSpan.FromMinutes(_configuration.ImageCacheMinutes)
                };
        }

        private ObservableCollection<GotifyConnection> _gotifyConnections;

        /// <summary>
        /// Only Add actions are handled, so removing or replacing a connection does not stop work
        /// already queued for it. Each added connection is sent to the head buffer of the pipeline.
        /// </summary>
        private async void _gotifyConnections_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var connection in e.NewItems.OfType<GotifyConnection>())
                {
                    await _indexServerMessagesBufferBlock.SendAsync(connection);
                }
            }
        }

        /// <summary>
        /// Runs from the scheduled continuation a minute after indexing. Commit makes pending
        /// updates durable, then ForceMerge(1) rewrites the index into a single segment, which can
        /// take a while on a large index. A failure flags the writer incoherent but schedules no
        /// rebuild from here.
        /// </summary>
        void CommitOptimize(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                _indexGate.Wait(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                if (!IndexWriterIsCoherent || _indexWriter == null) 
                    return; 
                _indexWriter.Commit();
                _indexWriter.ForceMerge(1);
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception thrown while committing/optimizing index");
                IndexWriterIsCoherent = false;
            }
            finally
            {
                _indexGate.Release();
            }
        }
        
 
        /// <summary>
        /// Guarded by _indexGate. While it is false, indexing throws, lookups return false,
        /// searches end empty, and commit and trash do nothing. It turns true only in the
        /// constructor and after RebuildIndex verifies a new writer.
        /// </summary>
        private bool IndexWriterIsCoherent { get; set; }

        // Tries to flip state inside the gate (never touch _indexWriter here)
        // and schedules a rebuild only if the caller actually flipped it.
        private async Task MarkIncoherentAndScheduleRebuildAsync(CancellationToken cancellationToken)
        {
            // Set inside the gate and read after the release, so the rebuild is scheduled without
            // holding the gate that RebuildIndex will itself wait on.
            bool shouldSchedule = false;

            try
            {
                await _indexGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled token makes WaitAsync fail at once, so a cancelled caller never
                // flips coherence.
                return;
            }

            try
            {
                if (IndexWriterIsCoherent)
                {
                    // first thread to flip coherence requests the rebuild
                    IndexWriterIsCoherent = false;
                    shouldSchedule = true;
                }
            }
            finally
            {
                _indexGate.Release();
            }

            if (!shouldSchedule)
            {
                return;
            }

            // RebuildIndex later runs on the continuation with the same token and takes the gate
            // itself.
            _indexerCommitScheduledContinuation.Schedule(
                TimeSpan.FromSeconds(1),
                () => RebuildIndex(cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Under _indexGate, drops the current writer and directory, checks disk space and the lock
        /// file, reopens the directory, decides whether the existing index is reusable, then opens
        /// a new writer and proves it readable. success becomes true only when coherence is
        /// confirmed. Every early return leaves it false, so a retry is scheduled after the gate is
        /// released.
        /// </summary>
        private void RebuildIndex(CancellationToken cancellationToken)
        {
            try
            {
                _indexGate.Wait(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var success = false;
            try
            {
                // An earlier rebuild may already have restored the writer. Setting success to true
                // here prevents a needless retry.
                if (IndexWriterIsCoherent)
                {
                    Log.Debug("Index already coherent; skipping rebuild");
                    success = true; // no rebuild happened, and nothing to retry
                    return;
                }

                // Returning here leaves success false, but the retry check at the end also tests
                // cancellation, so nothing is rescheduled.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    // Each disposal is wrapped so a broken writer or directory cannot stop the
                    // rebuild, and the field is nulled even if Dispose throws.
                    try { _indexWriter?.Dispose(); }
                    catch (Exception e) { Log.Warning(e, "Dispose of broken IndexWriter failed"); }
                }
                finally { _indexWriter = null; }

                try
                {
                    try { _indexDirectory?.Dispose(); }
                    catch (Exception e) { Log.Warning(e, "Dispose of broken FSDirectory failed"); }
                }
                finally { _indexDirectory = null; }

                // Replace the scheduled continuation so that fresh retries can be scheduled.
                try { _indexerCommitScheduledContinuation?.Dispose(); }
                catch (Exception e) { Log.Warning(e, "Dispose of scheduled continuation failed"); }
                // The retry at the end of this method is scheduled on this new instance.
                _indexerCommitScheduledContinuation = new ScheduledContinuation();

                // Make sure there is enough disk space before trying to recreate.
                {
                    // 64 * 1024 * 1024 = 67,108,864 bytes. Below that, the method returns with
                    // success false, so the check runs again on the 30-second retry.
                    const long MinimumRequiredDiskBytes = 64L * 1024 * 1024;
                    try
                    {
                        // GetPathRoot of the full path gives the drive root that DriveInfo needs,
                        // for example C:\ for an index directory under C:\Users.
                        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Constants.SearchIndexDirectory))!);
                        if (drive.AvailableFreeSpace < MinimumRequiredDiskBytes)
                        {
                            Log.Warning("Only {Free} bytes free on {Drive}; deferring IndexWriter rebuild", drive.AvailableFreeSpace, drive.Name);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e, "Could not determine free disk space; proceeding anyway");
                    }
                }

                try
                {
                    if (!Directory.Exists(Constants.SearchIndexDirectory))
                    {
                        Directory.CreateDirectory(Constants.SearchIndexDirectory);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not ensure index directory exists");
                    return;
                }

                // Remove any stale lock
                try
                {
                    // write.lock is the lock file used by default by Lucene's file-system
                    // directories. One left behind by the disposed writer or by a crashed process
                    // can make opening the new writer fail with a lock error.
                    var lockPath = Path.Combine(Constants.SearchIndexDirectory, "write.lock");
                    if (File.Exists(lockPath))
                    {
                        File.Delete(lockPath);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Could not delete stale write.lock; proceeding anyway");
                }

                try
                {
                    _indexDirectory = FSDirectory.Open(Constants.SearchIndexDirectory);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not open FSDirectory for index rebuild");
                    _indexDirectory = null;
                    return;
                }

                // Three outcomes force a fresh index: no documents; CheckIndex reporting an error
                // in the norms, terms, stored fields or term vectors of any segment; or any
                // exception while opening or checking. Otherwise the new writer appends to the
                // existing documents.
                var createNew = false;

                // Verify the index is readable; drop it fully if corrupt
                try
                {
                    using (var indexReader = DirectoryReader.Open(_indexDirectory))
                    {
                        if (indexReader.NumDocs <= 0)
                        {
                            createNew = true;
                        }
                        else
                        {
                            try
                            {
                                // CheckIndex reads every segment, so its cost grows with index
                                // size. Here it only reports and repairs nothing.
                                var checkIndex = new CheckIndex(_indexDirectory);
                                var status = checkIndex.DoCheckIndex();
                                if (status?.SegmentInfos != null && status.SegmentInfos.Any(s =>
                                    s.FieldNormStatus?.Error != null ||
                                    s.TermIndexStatus?.Error != null ||
                                    s.StoredFieldStatus?.Error != null ||
                                    s.TermVectorStatus?.Error != null))
                                {
                                    Log.Warning("CheckIndex reported corrupt segments; recreating index");
                                    createNew = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e, "CheckIndex failed; treating index as corrupt");
                                createNew = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Index could not be opened; recreating from scratch");
                    createNew = true;
                }

                try
                {
                    // Uses the static analyzer kept from the constructor. CREATE erases whatever
                    // the directory still holds.
                    _indexWriter = new IndexWriter(_indexDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, _standardAnalyzer)
                        { OpenMode = createNew ? OpenMode.CREATE : OpenMode.APPEND, MergeScheduler = new LoggingConcurrentMergeScheduler() });
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not recreate IndexWriter");
                    try { _indexWriter?.Dispose(); } catch { }
                    _indexWriter = null;
                    return;
                }

                // Sanity check: the writer must hand back a readable reader
                try
                {
                    // Opening a near-real-time reader from the writer proves the writer works
                    // before coherence is restored. If this fails, the writer is disposed and
                    // success stays false.
                    using (var readOnlyReader = DirectoryReader.Open(_indexWriter, true))
                    {
                        var count = readOnlyReader.NumDocs;
                        IndexWriterIsCoherent = true;
                        success = true;
                        Log.Information("Index rebuilt; {Count} documents readable", count);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Newly created IndexWriter is not readable; discarding");
                    try { _indexWriter.Dispose(); } catch { }
                    _indexWriter = null;
                }
            }
            catch (Exception e)
            {
                // Anything unexpected also leaves success false and so leads to a retry.
                Log.Error(e, "Unhandled exception during index rebuild");
            }
            finally
            {
                _indexGate.Release();
            }

            // Schedule a retry ONLY after we've released the gate AND only if we weren't successful.
            if (!success && !cancellationToken.IsCancellationRequested)
            {
                // Retries repeat every 30 seconds for as long as rebuilds fail and the token is
                // not cancelled.
                Log.Warning("Index rebuild did not succeed; scheduling retry");
                _indexerCommitScheduledContinuation.Schedule(
                    TimeSpan.FromSeconds(30), // long enough to allow transient conditions to clear
                    () => RebuildIndex(cancellationToken),
                    cancellationToken);
            }
        }

        /// <summary>
        /// Builds four stages, each a BufferBlock feeding an ActionBlock. A connection is expanded
        /// into its applications, each application into its messages, each message is checked
        /// against the index, and unindexed messages are indexed. Action blocks keep the default of
        /// one item at a time, each passes work to the next buffer with SendAsync, and each catches
        /// its own exceptions, so one bad item is logged without faulting the stage.
        /// </summary>
        void SetupBackgroundIndexingPipeline(CancellationToken cancellationToken)
        {
            var serverIndexProcessMessageBufferBlock =
                new BufferBlock<(GotifyConnection connection, GotifyApplication application, GotifyMessageIncoming
                    message)>(new DataflowBlockOptions
                    {
                        CancellationToken = cancellationToken,
                        EnsureOrdered = false
                    });

            var serverIndexProcessMessageActionBlock = new ActionBlock<(GotifyConnection connection,
                GotifyApplication application, GotifyMessageIncoming gotifyMessage)>(async tuple =>
            {
                var (connection, application, message) = tuple;
                try
                {
                    // The idle and CPU wait runs again before every message, so user activity in
                    // the middle of a run pauses indexing between messages.
                    await WaitIdle(TimeSpan.FromMinutes(_configuration.IndexStartMinutes),
                        _configuration.IndexStartCPUThreshold, cancellationToken);
                    await IndexMessage(connection, application, message, cancellationToken);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception thrown while indexing message");
                    // Any failure here, including the InvalidOperationException that IndexMessage
                    // throws for an incoherent writer, requests a rebuild. Only the caller that
                    // actually flips coherence schedules one.
                    await MarkIncoherentAndScheduleRebuildAsync(cancellationToken);
                }
            }, new ExecutionDataflowBlockOptions
            {
                CancellationToken = cancellationToken,
                EnsureOrdered = false
            });

            var serverIndexCheckMessageIndexedBufferBlock =
                new BufferBlock<(GotifyConnection connection, GotifyApplication application, GotifyMessageIncoming
                    message)>(new DataflowBlockOptions
                    {
                        EnsureOrdered = false,
                        CancellationToken = cancellationToken
                    });
            var serverIndexCheckMessageIndexedActionBlock = new ActionBlock<(GotifyConnection connection,
                GotifyApplication application, GotifyMessageIncoming gotifyMessage)>(
                async tuple =>
                {
                    var (connection, application, message) = tuple;

                    try
                    {
                        await WaitIdle(TimeSpan.FromMinutes(_configuration.IndexStartMinutes),
                            _configuration.IndexStartCPUThreshold, cancellationToken);
                        // IsMessageIndexed returns false when the writer is incoherent or the
                        // lookup fails, so such messages are passed on to indexing rather than
                        // dropped.
                        var messageIndexed = IsMessageIndexed(connection, application, message);
                        if (messageIndexed)
                            return;

                        await serverIndexProcessMessageBufferBlock.SendAsync(
                            (connection, application, message), cancellationToken);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Exception thrown while looking up message in index");
                    }
                },
                new ExecutionDataflowBlockOptions {CancellationToken = cancellationToken, EnsureOrdered = false});

            var serverIndexProcessApplicationBufferBlock =
                new BufferBlock<(GotifyConnection connection, GotifyApplication application)>(
                    new DataflowBlockOptions {EnsureOrdered = false, CancellationToken = cancellationToken});
            var serverIndexProcessApplicationActionBlock =
                new ActionBlock<(GotifyConnection connection, GotifyApplication application)>(async tuple =>
                {
                    var (connection, application) = tuple;
                    Log.Information("Rebuilding message index for server " + connection.Server.Name +
                                    " and application " + application.Name + "...");
                    try
                    {
                        // Messages are streamed from the server and queued one by one. A failed
                        // send skips only that message, while a failed enumeration ends this
                        // application.
                        await foreach (var message in connection.RetrieveGotifyApplicationMessages(application.Id,
                                           cancellationToken))
                        {
                            try
                            {
                                await serverIndexCheckMessageIndexedBufferBlock.SendAsync(
                                    (connection, application, message), cancellationToken);
                            }
                            catch (Exception e)
                            {
                                Log.Error(e, "Exception thrown while rebuilding message index for server " +
                                             connection.Server.Name + " and application " + application.Name);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Warning("Retrieving application messages cancelled.");
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error while enumerating gotify applications.");
                    }

                    // Logged once all of this application's messages have been queued. Indexing
                    // them continues in the later stages.
                    Log.Information("Indexing messages for server " + connection.Server.Name + " and application " +
                                    application.Name);
                },
                new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken, EnsureOrdered = false });

            var serverIndexServerActionBlock = new ActionBlock<GotifyConnection>(
                async connection =>
                {
                    Log.Information("Started indexing all messages...");
                    try
                    {
                        // The idle wait happens once per connection, before any application is
                        // requested.
                        await WaitIdle(TimeSpan.FromMinutes(_configuration.IndexStartMinutes),
                            _configuration.IndexStartCPUThreshold, cancellationToken);
                        await foreach (var application in connection.RetrieveGotifyApplications(cancellationToken))
                        {
                            await serverIndexProcessApplicationBufferBlock.SendAsync(
                                (connection, application), cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Warning("Retrieving applications cancelled.");
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Exception thrown during message index rebuild while adding messages");
                    }
                }, new ExecutionDataflowBlockOptions {CancellationToken = cancellationToken, EnsureOrdered = false});

            // Head of the pipeline, which _gotifyConnections_CollectionChanged posts added
            // connections to.
            _indexServerMessagesBufferBlock = new BufferBlock<GotifyConnection>(new DataflowBlockOptions
            {
                EnsureOrdered = false,
                CancellationToken = cancellationToken
            });

            // Completion propagates only from each buffer to its own action block. Action blocks
            // are not linked onward, so completion does not travel between stages. The link
            // handles are kept so Dispose can detach them.
            _indexServerMessageLinks = new ConcurrentBag<IDisposable>()
            {
                _indexServerMessagesBufferBlock.LinkTo(serverIndexServerActionBlock,
                    new DataflowLinkOptions {PropagateCompletion = true}),
                serverIndexProcessApplicationBufferBlock.LinkTo(serverIndexProcessApplicationActionBlock,
                    new DataflowLinkOptions {PropagateCompletion = true}),
                serverIndexCheckMessageIndexedBufferBlock.LinkTo(serverIndexCheckMessageIndexedActionBlock,
                    new DataflowLinkOptions {PropagateCompletion = true}),
                serverIndexProcessMessageBufferBlock.LinkTo(serverIndexProcessMessageActionBlock,
                    new DataflowLinkOptions {PropagateCompletion = true})
            };
        }

        /// <summary>
        /// Returns once the user has been inactive for idleTime and other processes use no more
        /// than cpuUsage percent CPU. While either condition fails, it polls every waitTime
        /// milliseconds. Cancellation either ends the loop normally or throws
        /// OperationCanceledException from one of the delays.
        /// </summary>
        private async Task WaitIdle(TimeSpan idleTime, float cpuUsage, CancellationToken cancellationToken, int waitTime = 250)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (GetLastInputTimeMilliseconds() < idleTime.TotalMilliseconds)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(waitTime), cancellationToken);
                    continue;
                }

                // Each counter needs two readings. The first NextValue primes it, and the second,
                // about 1.1 seconds later, gives the average over that interval.
                using (var currentProcess = Process.GetCurrentProcess())
                using (var currentProcessCpuCounter = new PerformanceCounter("Process", "% Processor Time",
                           currentProcess.ProcessName))
                {
                    currentProcessCpuCounter.NextValue();
                    using (var cpuCounter = new PerformanceCounter("Processor Information", "% Processor Time",
                               "_Total"))
                    {
                        cpuCounter.NextValue();
                        await Task.Delay(TimeSpan.FromSeconds(1.1), cancellationToken);
                        // See explanation at: https://stackoverflow.com/questions/16818623/getting-a-usage-of-current-process-in-c-sharp
                        var cpuCurrentProcessAdjusted = currentProcessCpuCounter.NextValue() / Environment.ProcessorCount;
                        // The process counter is scaled to the whole machine and subtracted from
                        // the total, leaving the load of everything else. With a total of 30 and
                        // the process at 80 on 4 cores, the result is 30 - 80/4 = 10, which passes
                        // a threshold of 10 because only a value above the threshold waits.
                        var cpuTotalValue = cpuCounter.NextValue() - cpuCurrentProcessAdjusted;
                        if (cpuTotalValue > cpuUsage)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(waitTime), cancellationToken);
                            continue;
                        }
                    }
                }

                return;
            }
        }
        /// <summary>
        /// Sequential layout mirrors the Win32 LASTINPUTINFO structure of two 32-bit unsigned
        /// fields, so it can be passed by reference to GetLastInputInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO{
            public uint cbSize;
            public uint dwTime;

            public LASTINPUTINFO(uint init)
            {
                // The API rejects the call unless cbSize holds the structure size, which is 8
                // bytes here.
                cbSize = (uint) Marshal.SizeOf<LASTINPUTINFO>();
                dwTime = init;
            }
        }

        

        /// <summary>
        /// Both values count milliseconds since system start, so their difference is the idle time.
        /// A TickCount of 100000 with dwTime 40000 means 60000 ms without input.
        /// </summary>
        int GetLastInputTimeMilliseconds()
        {
            var lastInputInfo = new LASTINPUTINFO(0);
            if (GetLastInputInfo(ref lastInputInfo))
            {
                return Environment.TickCount - (int) lastInputInfo.dwTime;
            }
            // A failed query counts as fresh input, so indexing waits and asks again.
            return 0;
        }

        private BufferBlock<GotifyConnection> _indexServerMessagesBufferBlock;
        private ConcurrentBag<IDisposable> _indexServerMessageLinks;
        /// <summary>
        /// Terms are runs of three or more ASCII letters between word boundaries; shorter words,
        /// digits and non-ASCII letters yield nothing. For "Disk at 95% on srv-01" the matches are
        /// Disk and srv.
        /// </summary>
        private static readonly Regex _luceneWordSplitRegex = new Regex(@"((\b[a-zA-Z]{3,}\b)((?<=\.\w).)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase );

        /// <summary>
        /// Lazily yields terms from the server name, application name, title and raw message body,
        /// in that order. The body is matched as-is, without any markup processing.
        /// </summary>
        IEnumerable<string> DeconstructTextMessage(GotifyConnection gotifyConnection, GotifyApplication gotifyApplication, GotifyMessageIncoming gotifyMessageIncoming)
        {
            foreach (var term in _luceneWordSplitRegex.Matches(gotifyConnection.Server.Name))
            {
                yield return $"{term}";
            }
            
            foreach (var term in _luceneWordSplitRegex.Matches(gotifyApplication.Name))
            {
                yield return $"{term}";
            }
            foreach (var term in _luceneWordSplitRegex.Matches(gotifyMessageIncoming.Title))
            {
                yield return $"{term}";
            }
            foreach (var term in _luceneWordSplitRegex.Matches(gotifyMessageIncoming.Message))
            {
                yield return $"{term}";
            }
        }

        /// <summary>
        /// Yields terms from the server name, application name and title, then from the Markdown
        /// body rendered to HTML and stripped to text, and finally from the OCR text of every image
        /// in that HTML. Images flow through a dataflow chain built for each call: an HTML buffer,
        /// a block expanding it into img nodes, a block running OCR on each node, and a buffer of
        /// non-empty results.
        /// </summary>
        async IAsyncEnumerable<string> DeconstructMarkdownMessage(GotifyConnection gotifyConnection,
            GotifyApplication gotifyApplication, GotifyMessageIncoming gotifyMessageIncoming,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var imageLinkerBufferBlock = new BufferBlock<string>(new DataflowBlockOptions
            {
                CancellationToken = cancellationToken
            });
            var messageLinkerBufferBlock = new BufferBlock<string>(new DataflowBlockOptions
            {
                CancellationToken = cancellationToken
            });
               var imageNodeTransformManyBlock =
                new TransformManyBlock<string?, HtmlNode>(html =>
                        html != null ? GetImageNodes(html, cancellationToken) : Enumerable.Empty<HtmlNode>(),
                    new ExecutionDataflowBlockOptions
                    {
                        EnsureOrdered = true,
                        CancellationToken = cancellationToken
                    });
            // Images are OCR'd one at a time in message order. Null or empty results fail the
            // filter on the link to messageLinkerBufferBlock and fall through to a NullTarget, so
            // they are discarded instead of stalling the block's output.
            var imageNodeTransformBlock = new TransformBlock<HtmlNode, string>(node => GetImageText(node, cancellationToken),
                new ExecutionDataflowBlockOptions
                {
                    EnsureOrdered = true,
                    CancellationToken = cancellationToken
                });

            using IDisposable link1 = imageLinkerBufferBlock.LinkTo(imageNodeTransformManyBlock,
                new DataflowLinkOptions {PropagateCompletion = true});
            using IDisposable link2 = imageNodeTransformManyBlock.LinkTo(imageNodeTransformBlock,
                new DataflowLinkOptions {PropagateCompletion = true}, node => node != null);
            using IDisposable link3 = imageNodeTransformManyBlock.LinkTo(DataflowBlock.NullTarget<HtmlNode>());

            using IDisposable link4 = imageNodeTransformBlock.LinkTo(messageLinkerBufferBlock,
                new DataflowLinkOptions {PropagateCompletion = true}, text => !string.IsNullOrEmpty(text));
            using IDisposable link5 = imageNodeTransformBlock.LinkTo(DataflowBlock.NullTarget<string>());

            foreach (var word in _luceneWordSplitRegex.Matches(gotifyConnection.Server.Name))
            {
                yield return $"{word}";
            }

            foreach (var word in _luceneWordSplitRegex.Matches(gotifyApplication.Name))
            {
                yield return $"{word}";
            }

            foreach (var word in _luceneWordSplitRegex.Matches(gotifyMessageIncoming.Title))
            {
                yield return $"{word}";
            }

            // Pipe tables are the only Markdig extension enabled, and the pipeline is built anew
            // for each message.
            var pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();
            var maybeMarkDownBody = Markdown.ToHtml(gotifyMessageIncoming.Message, pipeline);
            foreach (var word in _luceneWordSplitRegex.Matches(StripHtml(maybeMarkDownBody)) )
            {
                yield return $"{word}";
            }
            // The HTML is sent only after all text terms have been yielded. Complete then flows
            // through the propagating links, so OutputAvailableAsync turns false once the last OCR
            // result has been read.
            await imageLinkerBufferBlock.SendAsync(maybeMarkDownBody, cancellationToken);
            imageLinkerBufferBlock.Complete();
            while (await messageLinkerBufferBlock.OutputAvailableAsync(cancellationToken))
            {
                // If TryReceive finds nothing, the loop simply checks availability again.
                if (!DataflowBlock.TryReceive<string>(messageLinkerBufferBlock, out var markDownText))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(markDownText))
                {
                    continue;
                }

                foreach (var word in _luceneWordSplitRegex.Matches(markDownText))
                {
                    yield return $"{word}";
                }
            }
        }

        /// <summary>
        /// Concatenates the inner text of the document's top-level nodes without adding a
        /// separator, so word boundaries rely on whitespace already present in the HTML. Tags are
        /// dropped and only text content reaches the regex.
        /// </summary>
        static string StripHtml(string? value)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(value);
            if(doc == null)
                return value;

            StringBuilder sb = new StringBuilder();
            foreach (HtmlNode node in doc.DocumentNode.ChildNodes)
            {
                sb.Append(node.InnerText);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Resolves an img node to OCR text. It looks up the cache by src, then downloads over http
        /// or https or decodes a base64 data URI, converts the image to BMP with ImageMagick, and
        /// runs Tesseract under its lock. A missing src, an unsupported scheme or any failure
        /// returns empty or null, both of which the caller's link filter discards. Only successful
        /// OCR results are cached.
        /// </summary>
        async Task<string> GetImageText(HtmlNode node, CancellationToken cancellationToken)
        {
            string source = node.GetAttributeValue("src", String.Empty);
            if (string.IsNullOrEmpty(source))
            {
                return string.Empty;
            }

            // Cached text is returned without any download or OCR, even when it is empty.
            if (_urlImageCache.Contains(source))
            {
                var cachedText = _urlImageCache.Get(source);
                return $"{cachedText}";
            }
            
            using (var originalImageStream = new MemoryStream())
            {
                try
                {
                    // A relative src makes this constructor throw UriFormatException, which the
                    // general catch below logs and turns into an empty result.
                    var maybeUri = new Uri(source);
                    if (maybeUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                        maybeUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var httpResponseMessage = await _httpClient.GetAsync(source, cancellationToken))
                        {
                            if (!httpResponseMessage.IsSuccessStatusCode)
                            {
                                Log.Warning("Could not retrieve image from " + source + ".");
                                return null;
                            }

                            if (httpResponseMessage.Content == null)
                            {
                                Log.Warning("Could not retrieve image from " + source + ".");
                            }

                            await httpResponseMessage.Content.CopyToAsync(originalImageStream);
                        }
                    }
                    else if (maybeUri.Scheme.Equals("data", StringComparison.OrdinalIgnoreCase))
                    {
                        // Support for embedded images in messages -- e.g. "data:image/gif;base64,..."
                        var imageBytes = Convert.FromBase64String(maybeUri.PathAndQuery.Substring(maybeUri.PathAndQuery.IndexOf(",") + 1));
                        // The bytes come from everything after the first comma of the data URI, so
                        // "data:image/png;base64,XXXX" decodes XXXX. An invalid payload throws
                        // FormatException into the general catch.
                        await originalImageStream.WriteAsync(imageBytes, 0, imageBytes.Length, cancellationToken);
                    }
                    else
                    {
                       Log.Warning ("Unsupported URI scheme context targeting: " + source);
                       return null;
                    }

                    // Rewinds so ImageMagick reads the stream from its start.
                    originalImageStream.Position = 0;
                }
                catch (HttpRequestException exception) when (exception.InnerException is WebException webException)
                {
                    // Every WebException status ends with an empty result. The status only picks
                    // the log message and level.
                    switch (webException.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                            Log.Warning(exception,
                                "Server for image " + source + " refused the connection while trying to OCR image.");
                            return string.Empty;

                        case WebExceptionStatus.NameResolutionFailure:
                            Log.Warning(exception,
                                "Domain name of server " + source + " could not be resolved.");
                            return string.Empty;

                        case WebExceptionStatus.ProtocolError:
                            Log.Warning(exception,
                                "Protocol error while connecting to image " + source +
                                " while trying to OCR image.");
                            return string.Empty;

                        default:
                            Log.Error(exception, "Exception thrown while downloading image from source " + source +
                                                 " ");
                            return string.Empty;
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Warning("Downloading image from source " + source + " cancelled.");
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception thrown while downloading image from source " + source + " ");
                    return string.Empty;
                }

                using (var bmpMemoryStream = new MemoryStream())
                {
                    try
                    {
                        // ImageMagick detects the format from the bytes. Formats it has no decoder
                        // for raise MagickMissingDelegateErrorException and are skipped with a
                        // warning.
                        using (var imageCollection = new MagickImageCollection(originalImageStream))
                        {
                            await imageCollection.WriteAsync(bmpMemoryStream, MagickFormat.Bmp,  cancellationToken);
                            bmpMemoryStream.Position = 0;
                        }
                    }
                    catch (MagickMissingDelegateErrorException)
                    {
                        Log.Warning("The image at " + source + " could not be decoded.");
                        return string.Empty;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Exception thrown while convering image from source " + source + ".");
                        return string.Empty;
                    }
                    
                    try
                    {
                        // The engine is shared, so only one OCR runs at a time across all
                        // messages. Dispose takes the same lock before freeing the engine.
                        await _tesseractSemaphoreSlim.WaitAsync(cancellationToken);
                        try
                        {
                            using (var pix = Pix.LoadFromMemory(bmpMemoryStream.ToArray()))
                            using (var result = _tesseractEngine.Process(pix))
                            {
                                var imageText = result.GetText();
                                Log.Information("OCR for image " + source + " found terms " + imageText);
                                // Stored with the cache policy that is current at this moment.
                                _urlImageCache.Set(source, imageText, _cacheItemPolicy);
                                return imageText;
                            }
                        }
                        catch (IOException exception)
                        {
                            Log.Warning(exception, "Exception while processing image source " + source + " for OCR.");
                            return string.Empty;
                        }
                        catch (Exception exception)
                        {
                            Log.Error(exception, "Exception thrown while processing image source " + source + " with OCR.");
                            return string.Empty;
                        }
                        finally
                        {
                            _tesseractSemaphoreSlim.Release();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Warning("Waiting for lock cancelled");
                        return string.Empty;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Exception thrown while processing image source " + source + " with OCR.");
                        return string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields every img element in the HTML and stops early once cancellation is
        /// requested. SelectNodes returns null rather than an empty collection when nothing
        /// matches, hence the null check.
        /// </summary>
        IEnumerable<HtmlNode> GetImageNodes(string? html, CancellationToken cancellationToken)
        {
            var htmlDocument = new HtmlDocument();
            if (string.IsNullOrEmpty(html))
            {
                yield break;
            }

            htmlDocument.LoadHtml(html);

            if (htmlDocument.DocumentNode == null)
            {
                yield break;
            }

            if (!htmlDocument.DocumentNode.Descendants().Any())
            {
                yield break;
            }

            var imageNodes = htmlDocument.DocumentNode.SelectNodes("//img");
            if (imageNodes == null)
            {
                yield break;
            }

            if (!imageNodes.Any())
            {
                yield break;
            }

            foreach (var node in imageNodes)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                yield return node;
            }
        }

        /// <summary>
        /// Deletes every document and commits at once under the gate, so the emptied index is
        /// durable immediately. On an incoherent writer it only logs, and a failure flags the
        /// writer incoherent without scheduling a rebuild.
        /// </summary>
        public void TrashIndex(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                _indexGate.Wait(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                if (IndexWriterIsCoherent == false || _indexWriter == null)
                {
                    Log.Warning("Cannot trash index; writer is not coherent");
                    return;
                }
                _indexWriter.DeleteAll();
                _indexWriter.Commit();
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception thrown while trashing index");
                IndexWriterIsCoherent = false;
            }
            finally
            {
                _indexGate.Release();
            }
        }

        /// <summary>
        /// Turns a message into lowercased terms, builds one Lucene document keyed by
        /// server/application/message, and replaces any earlier document with that key.
        /// Deconstruction, including downloads and OCR, runs outside the gate; only UpdateDocument
        /// is gated. The commit is deferred to the continuation a minute later.
        /// </summary>
        public async Task IndexMessage(GotifyConnection gotifyConnection, GotifyApplication gotifyApplication, GotifyMessageIncoming gotifyMessageIncoming, CancellationToken cancellationToken)
        {
            var completeMessageText = new ConcurrentQueue<string>();
            // Only the exact ContentType text/markdown gets Markdown rendering and image OCR.
            // Anything else, including a different letter case, is indexed as plain text.
            if (gotifyMessageIncoming.Extras.GotifyMessageExtrasClientDisplay.ContentType == "text/markdown")
            {
                try
                {
                    await foreach (var term in DeconstructMarkdownMessage(gotifyConnection, gotifyApplication,
                                       gotifyMessageIncoming, cancellationToken))
                    {
                        // Terms are lowercased with the current culture before they are joined.
                        completeMessageText.Enqueue(term.ToLower(CultureInfo.CurrentCulture));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation or any deconstruction error ends the method without writing and
                    // without throwing, so the pipeline requests no rebuild for it.
                    Log.Warning("Message indexing cancelled.");
                    return;
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Exception thrown while deconstructing markdown message");
                    return;
                }
            }
            else
            {
                foreach (var term in DeconstructTextMessage(gotifyConnection, gotifyApplication, gotifyMessageIncoming))
                {
                    completeMessageText.Enqueue(term.ToLower(CultureInfo.CurrentCulture));
                }
            }

            // Built from the server name, the message's AppId and its Id; for example, server
            // home, AppId 3 and Id 42 give home/3/42. This ID field is the key for UpdateDocument.
            var documentId =
                $"{gotifyConnection.Server.Name}/{gotifyMessageIncoming.AppId}/{gotifyMessageIncoming.Id}";
            var document = new Document();
            // Only DATA is analyzed and searchable word by word. The other fields are indexed as
            // single exact tokens and stored so SearchMessage can read them back.
            var messageText = string.Join(" ", completeMessageText);
            document.Add(new Field(Constants.FIELDS.DATA, messageText, Field.Store.YES, Field.Index.ANALYZED));
            document.Add(new Field(Constants.FIELDS.SERVER, gotifyConnection.Server.Name ?? "", Field.Store.YES,
                Field.Index.NOT_ANALYZED));
            document.Add(new Field(Constants.FIELDS.APPLICATION, $"{gotifyApplication.Id}", Field.Store.YES,
                Field.Index.NOT_ANALYZED));
            document.Add(new Field(Constants.FIELDS.MESSAGE, $"{gotifyMessageIncoming.Id}", Field.Store.YES,
                Field.Index.NOT_ANALYZED));
            // The date is stored as UTC Unix milliseconds, written as decimal text.
            document.Add(new Field(Constants.FIELDS.DATE,
                $"{new DateTimeOffset(gotifyMessageIncoming.Date.ToUniversalTime()).ToUnixTimeMilliseconds()}",
                Field.Store.YES,
                Field.Index.NOT_ANALYZED));
            document.Add(new Field(Constants.FIELDS.ID, documentId, Field.Store.YES, Field.Index.NOT_ANALYZED));

            await _indexGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!IndexWriterIsCoherent || _indexWriter == null)
                {
                    // The pipeline's catch turns this exception into a rebuild request.
                    throw new InvalidOperationException("Index is not coherent; cannot index message.");
                }

                // UpdateDocument deletes any documents whose ID term matches and then adds this
                // one, so indexing the same message twice leaves a single document.
                _indexWriter.UpdateDocument(new Term(Constants.FIELDS.ID, documentId), document, _standardAnalyzer);
            }
            finally
            {
                _indexGate.Release();
            }

            // Scheduled on every call with a one-minute delay. Before that commit, the document is
            // already visible to near-real-time readers opened from the writer.
            _indexerCommitScheduledContinuation.Schedule(
                TimeSpan.FromMinutes(1),
                () => CommitOptimize(cancellationToken),
                cancellationToken);
            // Raised after the gate is released, so handlers can call back into the engine without
            // blocking on _indexGate.
            MessageIndexed?.Invoke(this,
                new MessageIndexedEventArgs(gotifyConnection, gotifyApplication, gotifyMessageIncoming));
        }

        /// <summary>
        /// Looks for a document whose ID term exactly equals server/application/message, built here
        /// from the application's Id. It searches through a near-real-time reader, so uncommitted
        /// documents are found. The gate wait has no timeout or token, and any failure flags the
        /// writer incoherent and reports false.
        /// </summary>
        public bool IsMessageIndexed(GotifyConnection gotifyConnection, GotifyApplication gotifyApplication, GotifyMessageIncoming gotifyMessageIncoming)
        {
            try
            {
                _indexGate.Wait();
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            try
            {
                if (!IndexWriterIsCoherent || _indexWriter == null)
                {
                    return false;
                }

                using (var indexReader = DirectoryReader.Open(_indexWriter, true))
                {
                    var searcher = new IndexSearcher(indexReader);
                    var documentId = $"{gotifyConnection.Server.Name}/{gotifyApplication.Id}/{gotifyMessageIncoming.Id}";
                    var idQuery = new TermQuery(new Term(Constants.FIELDS.ID, documentId));
                    var searchResults = searcher.Search(idQuery, 1);
                    // Only whether a hit exists matters, so the search asks for at most one.
                    return searchResults.TotalHits != 0;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception thrown while checking index");
                IndexWriterIsCoherent = false;
                return false;
            }
            finally
            {
                _indexGate.Release();
            }
        }

        /// <summary>
        /// Streams matches newest first. It opens a near-real-time reader under the gate, releases
        /// the gate, then searches and, for each hit, fetches the current message and application
        /// from its Gotify server. The reader is disposed when enumeration ends or is abandoned.
        /// </summary>
        public async IAsyncEnumerable<(GotifyConnection connection, GotifyApplication application, GotifyMessageIncoming message)> SearchMessage(
    string server, string text, int count, IProgress<(GotifyConnection connection, int applicationId, int messageId)> progress,
    [EnumeratorCancellation] CancellationToken cancellationToken)
{
    cancellationToken.ThrowIfCancellationRequested();
    IndexReader? maybeIndexReader = null;
    try
    {
        await _indexGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
        yield break;
    }

    try
    {
        if (!IndexWriterIsCoherent || _indexWriter == null)
        {
            yield break;
        }
        // Opening the reader is the only step done under the gate. Searching it afterwards does
        // not block indexing, and it sees the index as it was at this moment.
        maybeIndexReader = DirectoryReader.Open(_indexWriter, true);
    }
    finally
    {
        _indexGate.Release();
    }
    if (maybeIndexReader == null)
    {
        yield break;
    }
    using IndexReader indexReader = maybeIndexReader;
    var searcher = new IndexSearcher(indexReader);
    var query = new BooleanQuery();
    var queryParser = new QueryParser(LuceneVersion.LUCENE_48, Constants.FIELDS.DATA, _standardAnalyzer);
    // Every word of three or more letters in the input must match in DATA. For "disk is full" the
    // query requires disk and full, and "is" is dropped. Escaping keeps QueryParser from reading
    // characters as query syntax.
    foreach (var word in _luceneWordSplitRegex.Matches(text))
    {
        cancellationToken.ThrowIfCancellationRequested();
        var transformedWord = $"{word}";
        if (!string.IsNullOrEmpty(transformedWord))
        {
            var subQuery = queryParser.Parse(QueryParser.Escape(transformedWord));
            query.Add(subQuery, Occur.MUST);
        }
    }

    // SERVER was indexed unanalyzed, so the filter needs the exact server name with matching case;
    // an empty value or All means no filter. If neither words nor a server filter were added, the
    // BooleanQuery is empty and matches nothing.
    if (!string.IsNullOrEmpty(server) && server != "All")
    {
        var subQuery = new TermQuery(new Term(Constants.FIELDS.SERVER, server));
        query.Add(subQuery, Occur.MUST);
    }

    // Sorted by DATE in reverse, so the largest timestamp comes first, and cut off after count
    // hits.
    var sort = new Sort(new SortField(Constants.FIELDS.DATE, SortFieldType.INT64, true));
    var docs = searcher.Search(query, null, count, sort);
    foreach (var top in docs.ScoreDocs.Select(top => top.Doc))
    {
        cancellationToken.ThrowIfCancellationRequested();
        var doc = searcher.Doc(top);
        if (doc == null)
        {
            Log.Warning("Null document");
            continue;
        }

        var searchServer = doc.Get(Constants.FIELDS.SERVER);
        if (string.IsNullOrEmpty(searchServer))
        {
            Log.Warning("Failed to parse message ID");
            continue;
        }

        if (!int.TryParse(doc.Get(Constants.FIELDS.APPLICATION), out var applicationId))
        {
            Log.Warning("Failed to parse application ID");
            continue;
        }

        if (!int.TryParse(doc.Get(Constants.FIELDS.MESSAGE), out var messageId))
        {
            Log.Warning("Failed to parse message ID");
            continue;
        }

        // Stored server names are matched case-insensitively against the current connections. Hits
        // from servers no longer in the collection are skipped.
        var connection =
            _gotifyConnections.FirstOrDefault(connection =>
                string.Equals(searchServer, connection.Server.Name, StringComparison.OrdinalIgnoreCase));
        if (connection == null)
        {
            Log.Warning("Could not get server from index");
            continue;
        }

        // Progress is reported before the network fetch, so a reported hit can still be skipped if
        // the server no longer returns that message.
        progress.Report((connection, applicationId, messageId));
        var gotifyMessageIncoming = await connection.RetrieveGotifyApplicationMessage(applicationId, messageId,
            cancellationToken);
        if (gotifyMessageIncoming == null)
        {
            continue;
        }

        // The application is fetched again for each hit, even when several hits belong to the same
        // application.
        var gotifyApplication = await connection.RetrieveGotifyApplication(applicationId, cancellationToken);

        yield return (connection, gotifyApplication, gotifyMessageIncoming);
    }
}
    }
}
