/*
 * Keeps one long-lived STA worker thread that owns a FileTagReader and reads tags on request.
 * ReadTags starts the worker on first use, stores the path, signals _newDataEvent and blocks until
 * the worker signals _dataConsumedEvent, then returns the results the worker copied in.
 * StopService sets _shouldStop and wakes the worker, which leaves its loop, disposes the reader
 * and signals back. The handshake uses a single path field and a pair of events, so it assumes one
 * caller at a time.
 */
namespace SolreVia.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    using Shell32;

    public class FileTagReaderService
    {
        public ILogger? Logger { get; set; }

        public int MaxWaitTime { get; set; } = 10_000;  // 10 seconds

        /// <summary>
        /// Volatile so the worker sees the stop request set by the calling thread.
        /// </summary>
        private volatile bool _shouldStop;
        private Thread? _workerThread;
        private string _filePath = string.Empty;
        /// <summary>
        /// Caller-to-worker signal: a new path is ready, or a stop is requested.
        /// </summary>
        private AutoResetEvent _newDataEvent = new AutoResetEvent(false);
        /// <summary>
        /// Worker-to-caller signal: a read has finished, or the worker has stopped.
        /// </summary>
        private AutoResetEvent _dataConsumedEvent = new AutoResetEvent(false);
        private int _runCount = 0;
        /// <summary>
        /// Started and stopped around each ReadTags but never reset, so RunTime is the total across
        /// all calls.
        /// </summary>
        private readonly Stopwatch _stopwatch = new();

        // results
        private List<string> _tags = new ();
        private string _comments = string.Empty;
        private bool _hasData = false;
        private int _ratingNum;
        private string _ratingString = string.Empty;


        private bool ThreadStarted
        {
            get
            {
                return _workerThread != null;
            }
        }

        public int RunCount
        {
            get { return _runCount; }
        }

        public long RunTime
        {
            get { return _stopwatch.ElapsedMilliseconds; }
        }

        public List<string> Tags
        {
            get { return _tags; }
        }

        public string Comments
        {
            get { return _comments; }
        }

        public bool HasData
        {
            get { return _hasData; }
        }

        public int RatingNum
        {
            get { return _ratingNum; }
        }

        public string RatingString
        {
            get { return _ratingString; }
        }

        /// <summary>
        /// If the worker was never started only the flag is set and nothing is waited on.
        /// </summary>
        public void StopService()
        {
            _shouldStop = true;

            if (ThreadStarted)
            {
                _newDataEvent.Set();
                // Released by the worker's last Set, after the reader has been disposed.
                _dataConsumedEvent.WaitOne();
            }
        }


        /// <summary>
        /// Returns false when the thread could not be created or started; the error is logged and
        /// _workerThread stays null.
        /// </summary>
        private bool StartThread()
        {
            try
            {
                var thread = new Thread(ReadTagsInternal);

                // This is to create an STA (Single-Threaded Apartment) here, otherwise we won't be able to create an object to work with Windows Shell
                thread.SetApartmentState(ApartmentState.STA);

                thread.Start(this);

                _workerThread = thread;
            }
            catch (Exception ex)
            {
                Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
                Logger?.WriteLine(ex);
            }

            if (_workerThread != null)
            {
                Logger?.WriteLine("FileTagReader: Service started");
            }

            return _workerThread != null;
        }


        /// <summary>
        /// Blocks until the worker has finished this path and returns whether any keyword, rating
        /// or comment was found.
        /// </summary>
        public bool ReadTags(string filePath)
        {
            if (!ThreadStarted)
            {
                if(!StartThread())
                {
                    return false;
                }
            }

            _stopwatch.Start();

            this._runCount++;

            // Setting new external data (file path), internal results, and initialize output data to null/empty;
            // the worker thread will use these prepared values starting from second iteration
            // and onward

            _tags.Clear();
            _comments = string.Empty;
            _ratingNum = 0;
            _ratingString = string.Empty;
            _hasData = false;
            _filePath = filePath;

            _newDataEvent.Set();
            // No timeout here; each read on the worker is bounded by the reader's own MaxWaitTime.
            _dataConsumedEvent.WaitOne();

            _stopwatch.Stop();

            return _hasData;
        }

        /// <summary>
        /// Runs on the worker thread with the service passed in as param; the reader lives for the
        /// whole loop and is disposed when it ends.
        /// </summary>
        private static void ReadTagsInternal(object param)
        {
            var me = param as FileTagReaderService;

            using (var reader = new FileTagReader()) {
                reader.Logger = me!.Logger;
                // With the default 10_000 ms this gives the reader 9_000 ms.
                reader.MaxWaitTime = (int)(me.MaxWaitTime * 0.9);   // we will use 90% of that value, so Reader could finish everything and return true before we abort

                while (true)
                {
                    // Outside the try, so that stopping does not run its finally: StopService is
                    // released only by the signal after the reader has been disposed.
                    me._newDataEvent.WaitOne();

                    if (me._shouldStop)
                    {
                        break;
                    }

                    try
                    {
                        reader.ReadFileTags(me._filePath);

                        // When there is no data the results keep the empty values ReadTags set
                        // before signalling.
                        if (reader.HasData)
                        {
                            me._comments = reader.Comments;
                            me._ratingNum = reader.RatingNum;
                            me._ratingString = reader.RatingString;
                            // Shares the reader's own list, so Tags is cleared by the next
                            // ReadTags and refilled by the next read.
                            me._tags = reader.Tags;
                            me._hasData = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        me.Logger?.WriteLine("[FileTagReaderService]: Exception in ReadTagsInternal: " + ex.Message);
                        me.Logger?.WriteLine(ex);
                    }
                    finally
                    {
                        // Signalled even when the read throws, so ReadTags is always released.
                        me._dataConsumedEvent.Set();
                    }
                }
            }

            // This Set is the one StopService waits for.
            me._dataConsumedEvent.Set();
        }


        private bool disposedValue;
    }
}
