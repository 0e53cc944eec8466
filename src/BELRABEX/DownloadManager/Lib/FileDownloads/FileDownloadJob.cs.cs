/*
 * Downloads one file over HTTP into FileDownload.CompletePath and tracks its progress as a state
 * machine held in _dlState. Start runs one attempt: a HEAD request learns the size and whether
 * resuming works, CheckDirSetFilestream opens the GET and the local file (appending when
 * resuming), startDownloadJob copies bytes and reports progress, then VerifyState checks size and
 * MD5 and onCompleteOrError raises callbacks. An attempt left BROKEN waits, bumps the retry
 * counter and calls Start again on the same thread. Pause, Stop and Requeue only change the state;
 * the copy loop and the retry wait notice it and stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using log4net;
using System.Reflection;
using System.Threading;
using Belrabex.Utilities;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Diagnostics;

namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
    /// <summary>
    /// Serialized as an opt-in data contract, so State, Prerequisite, Proxy and the callback and
    /// event delegates, which carry no DataMember, are left out of the serialized form.
    /// </summary>
    [DataContract()]
    [KnownType(typeof(FileDownload))]
    public class FileDownloadJob
    {
        private static ILog _logger;
        private const string LOGSTRING = "Download manager ({0}) > {1} {2}";
        /// <summary>
        /// The internal callbacks are invoked before the public OnCompleted and OnError delegates
        /// in onCompleteOrError.
        /// </summary>
        internal DownloadJobHandlers.JobCompletedHandler completedCallback;
        internal DownloadJobCallbacks.JobSenderCallback errorCallback;
        public OnDownloadCompletedEvent OnCompleted;
        public OnDownloadErrorOccured OnError;
        public OnExiting OnExiting;
        /// <summary>
        /// Raised from startDownloadJob on the downloading thread, only when the whole-percent
        /// Progress value changes rather than on every chunk.
        /// </summary>
        public OnProgressChanged OnProgressChanged;
        /// <summary>
        /// Bytes in the local file after the last chunk written; PrepareDownloadProcess and
        /// CheckDirSetFilestream use it as the range offset for the next attempt.
        /// </summary>
        private long _size = 0;
        private Stream _responseStream;
        private Stream _stream;
        /// <summary>
        /// Volatile so the copy loop and the retry wait see a state written by Pause, Stop or
        /// Requeue on another thread.
        /// </summary>
        private volatile DownloadState _dlState;
        private HttpWebRequest _request;
        private HttpWebResponse _response;
        private FileDownload _fileDownload;
        private DateTime _schedule;
        private DownloadPriority _priority;
        private int _rank;
        private DateTime _dateAdded;
        private int _progress;
        private int _timeoutThreshold;
        private bool _supportsResume;
        private int _retryLimit;
        private object _context;
        private int _retryCounter;
        private int _sequencetialDownloadRank;
        private Guid _prerequisite = Guid.Empty;
        private WebProxy _proxy = null;
        /// <summary>
        /// Milliseconds executeExecutionPostProcess waits before retrying a BROKEN job; the main
        /// constructor sets 25000.
        /// </summary>
        private int _connectionRetryWaitTime;
        /// <summary>
        /// Retries made so far, compared against RetryLimit to choose between BROKEN and DEAD.
        /// </summary>
        private int _connectionRetryCounter;
        private string _userAgent;

        [DataMember()]
        public FileDownload FileDownload
        {
            get
            {
                return _fileDownload;
            }
            private set
            {
                _fileDownload = value;
            }
        }

        [DataMember()]
        public DateTime Schedule
        {
            get { return _schedule; }
            set { _schedule = value; }
        }

        [DataMember()]
        public DownloadPriority Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        [DataMember()]
        public int Rank
        {
            get { return _rank; }
            set { _rank = value; }
        }

        [DataMember()]
        public DateTime DateAdded
        {
            get { return _dateAdded; }
            private set { _dateAdded = value; }
        }      

        [DataMember()]
        public int Progress
        {
            get { return _progress; }
            private set { _progress = value; }
        }
        
        [DataMember()]
        public int TimeoutThreshold
        {
            get { return _timeoutThreshold; }
            set { _timeoutThreshold = value; }
        }
       
        /// <summary>
        /// Read-only from outside; only Start's path and Pause, Stop and Requeue change it.
        /// </summary>
        public DownloadState State
        {
            get { return _dlState; }
        }

        [DataMember()]
        public bool SupportsResume
        {
            get { return _supportsResume; }
            private set { _supportsResume = value; }
        }

        [DataMember()]
        public int RetryLimit
        {
            get { return _retryLimit; }
            set { _retryLimit = value; }
        }

        [DataMember()]
        public object Context
        {
            get { return _context; }
            set { _context = value; }
        }

        [DataMember()]
        public int SequencetialDownloadRank
        {
            get { return _sequencetialDownloadRank; }
            set { _sequencetialDownloadRank = value; }
        }

        public Guid Prerequisite
        {
            get { return _prerequisite; }
            set { _prerequisite = value; }
        }

        public WebProxy Proxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }

        internal int GetBrokenWaitMilliseconds()
        {
            return _connectionRetryWaitTime;
        }

        internal void SetBrokenWaitMilliseconds(int value)
        {
            _connectionRetryWaitTime = value;
        }

        internal int GetRetryCount()
        {
            return _connectionRetryCounter;
        }

        /// <summary>
        /// The counter is set to 0 in the constructor and otherwise only incremented, in
        /// executeExecutionPostProcess.
        /// </summary>
        private void SetRetryCount(int value)
        {
            _connectionRetryCounter = value;
        }

        internal string GetUserAgent()
        {
            return _userAgent;
        }

        internal void SetUserAgent(string value)
        {
            _userAgent = value;
        }


        /// <summary>
        /// Sets no defaults, so RetryLimit, the retry wait and TimeoutThreshold stay 0, and the
        /// state is COMPLETED, the enum's zero value, until set.
        /// </summary>
        public FileDownloadJob()
        {

        }

        public FileDownloadJob(FileDownload fileDownload, DownloadPriority priority)
        {

            this.FileDownload = fileDownload;
            this.Schedule = System.DateTime.Now; //Initially (when registering a download task, the schedule has to be now.
            this.Priority = priority;
            this.DateAdded = System.DateTime.Now;
            this._dlState = DownloadState.QUEUED;
            this.Rank = 0;
            this.SetRetryCount(0);
            this._size = 0;
            SupportsResume = false;
            // For failures that throw or end short, RetryLimit 3 allows four attempts: the first
            // plus three retries, since BROKEN is chosen while the counter is 0, 1 or 2 and DEAD
            // once it is 3.
            this.RetryLimit = 3;
            this.SetBrokenWaitMilliseconds(25000);
            // Milliseconds, applied through HttpWebRequest.Timeout to both the HEAD and the GET
            // request.
            this.TimeoutThreshold = 10000;
            this.Prerequisite = Guid.Empty;
        }

        /// <summary>
        /// Overrides the immediate schedule that the chained constructor sets.
        /// </summary>
        public FileDownloadJob(FileDownload fileDownload, DateTime schedule, DownloadPriority priority)
            : this(fileDownload, priority)
        {
            this.Schedule = schedule;
        }

        /// <summary>
        /// Blocks the calling thread through the transfer and every retry wait, because retries
        /// re-enter Start recursively from executeExecutionPostProcess.
        /// </summary>
        public void Start()
        {
            _dlState = DownloadState.INPROGRESS;
            _logger.InfoFormat("Starting download job - Source: {0}", FileDownload.SourceURL);
            try
            {
                // False means the HEAD left the job BROKEN or CORRUPTED, so no local file is
                // opened and the state check below skips the copy.
                if (PrepareDownloadProcess())
                {
                    CheckDirSetFilestream();
                }

                // CheckDirSetFilestream may already have set COMPLETED or CORRUPTED from the file
                // on disk, in which case nothing is downloaded.
                if (_dlState == DownloadState.INPROGRESS)
                {
                    this.startDownloadJob();
                }
            }
            catch (Exception ex)
            {
                
                _logger.Debug(string.Format("{0} download job ran into an error - {1}",FileDownload.Name,ex));
                // Failures are retried while the counter is below RetryLimit, which defaults to 3;
                // once it reaches the limit the job is DEAD. A job paused, stopped or requeued
                // meanwhile keeps that state.
                if (_dlState == DownloadState.INPROGRESS)
                    _dlState = GetRetryCount() < RetryLimit ? DownloadState.BROKEN : DownloadState.DEAD;
            }            
            finally
            {
                // Runs on success and failure so the HTTP response and the file handle are
                // released before VerifyState measures and hashes the file.
                CloseStreams();
            }

            //Verify download job state
            VerifyState();

            //transmit state change actions
            onCompleteOrError();

            //either wait for the retry time to elapsed and the attempt to repeat the download or break the execution
            this.executeExecutionPostProcess();
        }

        private void startDownloadJob()
        {
            int readBytes;
            // Chunks of 2048 bytes; the state is checked after each chunk, so a Pause or Stop
            // takes effect within one chunk.
            byte[] buffer = new byte[2048];

            while ((readBytes = _responseStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                int previousProgress = Progress;
                _stream.Write(buffer, 0, readBytes);
                // In Append mode _stream.Length includes bytes from earlier attempts, so both
                // progress and the resume offset cover the whole file, not just this response.
                this._size = _stream.Length;

                // For example, 2500 bytes on disk of a FileSize of 5000 gives Progress 50.
                this.calculateProgress(_stream.Length, this.FileDownload.FileSize);
                if (previousProgress != Progress)
                {
                    if (this.OnProgressChanged != null)
                    {
                        OnProgressChanged(this);
                    }

                    // Logs only when Progress lands exactly on 20, 40, 60, 80 or 100; a jump over
                    // one of them skips that message.
                    if (Progress % 20 == 0)
                    {
                        _logger.Debug(string.Format("{0} is in progress (progress: {1})", this.FileDownload.Name, Progress));
                    }
                }

                //break out of the loop if the downloadstate has changed                
                if (_dlState != DownloadState.INPROGRESS)
                {
                    break;
                }
            }

            //mark as complete if a full file was downloaded
            if (Progress >= 100)
            {
                // Set once the written bytes reach FileSize, even if the state was changed during
                // the last chunk; VerifyState then compares the real file length.
                _dlState = DownloadState.COMPLETED;
            }
            else if (_dlState == DownloadState.INPROGRESS)
            {
                // The response ended before the full file, so the attempt failed like a request
                // that threw.
                _dlState = GetRetryCount() < RetryLimit ? DownloadState.BROKEN : DownloadState.DEAD;
            }
        }

        /// <summary>
        /// Only sets the state; the copy loop stops after its chunk and Start ends without raising
        /// any event, keeping the partial file and _size for a later Start.
        /// </summary>
        public void Pause()
        {
            _dlState = DownloadState.PAUSED;
        }

        /// <summary>
        /// On a running job this stops the transfer like Pause but leaves the job marked QUEUED.
        /// </summary>
        public void Requeue()
        {
            _dlState = DownloadState.QUEUED;
        }

        /// <summary>
        /// Stops a running transfer like Pause; no event is raised and the partial file stays on
        /// disk.
        /// </summary>
        public void Stop()
        {
            _dlState = DownloadState.STOPPED;
        }

        private void executeExecutionPostProcess()
        {

            // The deadline is fixed once, so the wait lasts the configured time no matter how long
            // the loop's logging takes.
            DateTime checkTime = DateTime.Now.AddMilliseconds(GetBrokenWaitMilliseconds());

            while (_dlState == DownloadState.BROKEN && DateTime.Now < checkTime)
            {
                int sec = checkTime.Subtract(DateTime.Now).Seconds;
                                                                                     
                // With the 25000 ms default this logs roughly when 20 and 0 seconds remain, since
                // the loop polls about once per second.
                if ((sec % 20) == 0)
                {
                    _logger.Debug(string.Format("{0} is broken, restart will take place in {1} seconds.", this.FileDownload.Name, sec));
                }

                System.Threading.Thread.Sleep(1000);
            }

            // Only a job still BROKEN after the wait retries; one paused, stopped or requeued
            // during the wait ends here.
            if (_dlState == DownloadState.BROKEN)
            {
                SetRetryCount(GetRetryCount() + 1);
                this.Start();
            }
        }

        /// <summary>
        /// Called from CheckDirSetFilestream before the GET is opened, which releases the HEAD
        /// response, and from Start's finally.
        /// </summary>
        private void CloseStreams()
        {
            if (_response != null)
            {
                _response.Close();
            }

            if (_responseStream != null)
            {
                _responseStream.Close();
                _responseStream.Dispose();
            }
            
            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
            }
        }

        private void VerifyState()
        {
            long fileSize = 0;
            // Uses the length on disk rather than _size, so bytes written in any attempt count.
            FileInfo fi = new FileInfo(this.FileDownload.CompletePath);

            if (fi.Exists)
            {
                fileSize = fi.Length;
            }

            // A completed job whose file length differs from FileSize, for example 4990 bytes
            // against 5000, becomes CORRUPTED and skips the checks below.
            if (_dlState == DownloadState.COMPLETED && fileSize != this.FileDownload.FileSize)
            {
                _dlState = DownloadState.CORRUPTED;
            }

            if (_dlState != DownloadState.COMPLETED)
            {
                _logger.Debug(string.Format("{0} downloadtask is not completed - Downloadtask state will not be verified.", this.FileDownload.Name));
                return;
            }

            if (fileSize > this.FileDownload.FileSize)
            {
                _dlState = DownloadState.CORRUPTED;
                _logger.Debug(string.Format("[VERIFY] {0} file size is larger than expected after download is completed -> Corrupt download.", this.FileDownload.Name));
            }

            //Verify by MD5
            if (!string.IsNullOrEmpty(this.FileDownload.MD5) && this.FileDownload.MD5.ToLower() != FileHashing.FileHasher.ComputeFileHash(this.FileDownload.CompletePath).ToLower())
            {
                // Runs only when an expected hash is set, compares case-insensitively through
                // ToLower, and rereads the whole file on each completion.
                _dlState = DownloadState.CORRUPTED;
                _logger.Debug(string.Format("[VERIFY] {0} MD5 is not the same as the original download after the download has completed -> Corrupt download.", this.FileDownload.Name));
            }
        }

        /// <summary>
        /// COMPLETED raises completedCallback, OnCompleted and OnExiting; CORRUPTED and DEAD raise
        /// errorCallback, OnError and OnExiting; any other state raises nothing, so listeners hear
        /// only of jobs that have ended.
        /// </summary>
        private void onCompleteOrError()
        {
            bool transmit = false;
            bool transmitError = false;
            bool transmitOK = false;

            switch (_dlState)
            {
                case DownloadState.COMPLETED:
                    _logger.Debug(string.Format("{0} download has been completed", this.FileDownload.Name));
                    transmitOK = true;
                    transmit = true;
                    break;
                case DownloadState.CORRUPTED:
                    _logger.Warn(string.Format("{0} download has been marked as corrupted after the download completed", this.FileDownload.Name));
                    transmitError = true;
                    transmit = true;
                    break;
                case DownloadState.DEAD:
                    _logger.Warn(string.Format("{0} download is dead after {1} retries; download has been marked as broken", this.FileDownload.Name, this.GetRetryCount()));
                    transmitError = true;
                    transmit = true;
                    break;
            }

            if (transmitError)
            {
                if (this.errorCallback != null)
                {
                    this.errorCallback(this);
                }

                if (this.OnError != null)
                {
                    this.OnError(this);
                }
            }

            if (transmitOK)
            {
                if (this.completedCallback != null) { completedCallback(this); }

                if (this.OnCompleted != null) { OnCompleted(this); }
            }

            if (transmit)
            {
                if (OnExiting != null) { OnExiting(this); }
            }
        }

        /// <summary>
        /// Sends a HEAD request to learn status, resume support, file size and name; the HEAD
        /// response is left open in _response until CloseStreams.
        /// </summary>
        private bool PrepareDownloadProcess()
        {
            bool result = true;
            long bytes = _size;

            _request = (HttpWebRequest)this.FileDownload.SourceURL.ToWebReq(this.GetUserAgent());
            _request.Timeout = TimeoutThreshold;
            if (this.Proxy != null) _request.Proxy = this.Proxy;
            _request.Method = "HEAD";
            // The HEAD asks for the rest of the file from the bytes already on disk.
            _request.AddRange(bytes);
            _response = (HttpWebResponse)_request.GetResponse();

            int status = (int)_response.StatusCode;
            // A status above 400 makes the result false and sets BROKEN directly, but the headers
            // below are still read.
            if (status > 400)
            {
                _dlState = DownloadState.BROKEN;
                result = false;
                _logger.Debug(string.Format("[{0}] download returned HTTP status {1}, download will not be started.", FileDownload.Name, status));
            }

            // Either an Accept-Ranges: bytes header or a 206 reply to the range request counts as
            // resume support.
            SupportsResume = _response.Headers.Get("Accept-Ranges") == "bytes" || status == 206;
            long remoteFileSize;

            if (long.TryParse(_response.Headers.Get("Content-Length"), out remoteFileSize))
            {
                // A 206 reports the rest of the file, so the bytes this job already wrote are added;
                // for example, 1000 written plus a Content-Length of 4000 gives FileSize 5000. A 200
                // reports the whole file. A missing header, or one that does not parse as a long,
                // leaves FileSize unchanged.
                this.FileDownload.FileSize = remoteFileSize + (status == 206 ? bytes : 0);
            }

            // A negative FileSize is treated as an unknown length: the job is CORRUPTED and the
            // GET is never sent.
            if (this.FileDownload.FileSize < 0)
            {
                _dlState = DownloadState.CORRUPTED;
                result = false;
                _logger.Debug(string.Format("[{0}] download wont be started, because the content-length is unknown {1}.", FileDownload.Name, this.FileDownload.FileSize));
            }

            // ResponseUri gives the address that answered. For example, a path ending in
            // /files/report.pdf gives name report.pdf, Extension .pdf and, when Name is empty,
            // Name as the URL checksum followed by -report.
            string path = _response.ResponseUri.LocalPath;
            string name = path.Substring(path.LastIndexOf("/") + 1);
            this.FileDownload.Extension = (new FileInfo(name)).Extension;
            if (string.IsNullOrEmpty(this.FileDownload.Name))
            {
                this.FileDownload.Name = SecurityUtility.CalculateStringChecksum(this.FileDownload.SourceURL) + "-" + Path.GetFileNameWithoutExtension(name);
            }
            return result;
        }

        /// <summary>
        /// Decides from the local file whether to skip, fail or resume, then opens the GET response
        /// and the output FileStream for startDownloadJob.
        /// </summary>
        private void CheckDirSetFilestream()
        {
            long rangeStart = _size;
            if (File.Exists(FileDownload.CompletePath))
            {
                long fileSize = new FileInfo(FileDownload.CompletePath).Length;
                _logger.DebugFormat("test info: {0} - {1} {2}", FileDownload.CompletePath, fileSize, FileDownload.FileSize);
                // A local file already at FileSize counts as done without any GET; VerifyState
                // still checks its MD5.
                if (fileSize == this.FileDownload.FileSize)
                {
                    _logger.DebugFormat("test info: download is already complete, do nothing");
                    _dlState = DownloadState.COMPLETED;
                    return;
                }

                //File is bigger than expected, because it has been corrupted, mark corrupted and abandon.
                if (fileSize > this.FileDownload.FileSize)
                {
                    _dlState = DownloadState.CORRUPTED;
                    return;
                }

                //Set correct resume_point in case it hasnt been properly defined in case of a pause.
                if (this.SupportsResume && this._size == 0)
                {
                    // When _size is 0, as on a fresh job object, the file on disk supplies the
                    // offset; for example 1500 bytes on disk gives a range starting at byte 1500.
                    this._size = fileSize;
                    rangeStart = this._size;
                }
            }
            else if (!Directory.Exists(this.FileDownload.Path))
            {
                // Only the directory is created here; the file itself is created by the FileStream
                // below.
                Directory.CreateDirectory(this.FileDownload.Path);
            }

            if (_dlState == DownloadState.INPROGRESS)
            {
                //Close potential old downloadstreams
                CloseStreams();

                //Set up for downloading filestream
                _request = (HttpWebRequest)this.FileDownload.SourceURL.ToWebReq(this.GetUserAgent());
                _request.Timeout = TimeoutThreshold;
                if (this.Proxy != null) _request.Proxy = this.Proxy;
                _request.Method = "GET";
               
                if (this.SupportsResume)
                {
                    _request.AddRange(rangeStart);
                }
                else
                {
                    // Without resume support the transfer restarts at byte 0 and the FileStream
                    // below recreates the file, discarding its old bytes.
                    rangeStart = 0;
                }

                _response = (HttpWebResponse)_request.GetResponse();
                _responseStream = _response.GetResponseStream();

                _logger.DebugFormat("test info: response stream created - rangeStart set to {0}", rangeStart);

                // FileMode.Create truncates an existing file, while Append writes after its
                // current end to match the range start; FileShare.None keeps other handles out
                // during the transfer.
                _stream = rangeStart == 0 ?
                new FileStream(this.FileDownload.CompletePath, FileMode.Create, FileAccess.Write, FileShare.None) :
                new FileStream(this.FileDownload.CompletePath, FileMode.Append, FileAccess.Write, FileShare.None);
            }
        }

        /// <summary>
        /// Integer division truncates, so 4999 of 5000 gives 99; more bytes than FileSize give over
        /// 100, and a totalBytes of 0 throws DivideByZeroException, which Start's catch treats as a
        /// failed attempt.
        /// </summary>
        private void calculateProgress(long downloadedBytes, long totalBytes)
        {
            Progress = Convert.ToInt32((downloadedBytes * 100) / (totalBytes));
        }

        /// <summary>
        /// Jobs are equal when their FileDownload IDs match, so separate job objects for the same
        /// download count as duplicates; GetHashCode hashes the same ID to stay consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is FileDownloadJob)) { return false; }

            return (Object.ReferenceEquals(this, obj) || ((FileDownloadJob)obj).FileDownload.ID == this.FileDownload.ID);
        }

        public override int GetHashCode()
        {
            return this.FileDownload.ID.GetHashCode();
        }

        /// <summary>
        /// Runs once before first use, giving all instances one logger named for this class.
        /// </summary>
        static FileDownloadJob()
        {
            _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Explicit values 1 to 3, so the zero default of an unset field matches no named member.
        /// </summary>
        [DataContract()]
        public enum DownloadPriority
        {
            [EnumMember()]
            HIGH = 1, [EnumMember()]
            NORMAL = 2, [EnumMember()]
            LOW = 3
        }

        /// <summary>
        /// COMPLETED is the zero value, so an unassigned state reads as COMPLETED; EnumMember puts
        /// the member names into serialized data.
        /// </summary>
        [DataContract()]
        public enum DownloadState
        {
            [EnumMember()]
            COMPLETED, [EnumMember()]
            INPROGRESS, [EnumMember()]
            PAUSED, [EnumMember()]
            QUEUED, [EnumMember()]
            STOPPED, [EnumMember()]
            BROKEN, [EnumMember()]
            DEAD, [EnumMember()]
            CORRUPTED
        }

        
    }
}
