using BELRABEX.DownloadManager.Lib.FileDownloads;
using log4net;
using DownloadQueueApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Belrabex.Utilities;

namespace BELRABEX.DownloadManager.Lib
{
    /// <summary>
    /// Some static convenience methods for interacting with the DownloadManager
    /// </summary>
    public static class DownloadManager
    {
        /// <summary>
        /// One lock guards every public operation. Methods that call each other under it rely on
        /// Monitor being re-entrant for the same thread.
        /// </summary>
        private static readonly object locker = new object();

        public static OnJobAdded OnJobAdded;
        /// <summary>
        /// Starts as true, so Start and Resume do nothing until Pause or ShutDown has cleared it.
        /// </summary>
        public static bool Started = true;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Config
        
        /// <summary>
        /// Not validated. At zero or below, AddDownload starts a job only by requeuing a
        /// lower-priority resumable one, and Start and Resume start nothing.
        /// </summary>
        private static int concurrentDownloadLimit;

        /// <summary>
        /// Read/Write. The number of concurrent downloads that will be started at once
        /// </summary>
        public static int ConcurrentDownloadLimit
        {
            get { return concurrentDownloadLimit; }
            set { concurrentDownloadLimit = value; }
        }

        private static bool autoCleanup;
        /// <summary>
        /// Read/Write. If set to true, items will be automatically removed from the queue when they finish
        /// </summary>
        public static bool AutoCleanup
        {
            get { return autoCleanup; }
            set { autoCleanup = value; }
        }

        private static bool autoCleanupSequential;
        /// <summary>
        /// If set to true, items will attempt to automatically cleanup their parents, walking up the chain until there are no
        /// more items.
        /// 
        /// For example:
        /// 
        /// Job1
        /// --Job2
        /// ----Job3
        /// 
        /// If Job3 finishes and is removed, then autocleanup will try to remove its parent, Job2
        /// AFter Job2 is removed, autocleanup will continue by trying to remove Job1. Job1 will not be removed, since it
        /// still has a child (Job2)
        /// 
        /// This should really only be used in cases where a parent job is auto-generating multiple child jobs, and you want
        /// to remove the job container when the whole thing is done.
        /// </summary>
        public static bool AutoCleanupSequential
        {
            get { return autoCleanupSequential; }
            set { autoCleanupSequential = value; }
        }

        private static int jobRetryLimit;
        /// <summary>
        /// Read/Write. The maximum number of times a Job should retry after the first failure
        /// </summary>
        public static int JobRetryLimit
        {
            get { return jobRetryLimit; }
            set { jobRetryLimit = value; }
        }

        private static int jobRetryInterval;
        /// <summary>
        /// Read/Write. How long (ms) a job should wait between retries
        /// </summary>
        public static int JobRetryInterval
        {
            get { return jobRetryInterval; }
            set { jobRetryInterval = value; }
        }

        private static int jobTimeoutThreshold;
        /// <summary>
        /// Read/Write. The timeout for HTTP requests
        /// </summary>
        public static int JobTimeoutThreshold
        {
            get { return jobTimeoutThreshold; }
            set { jobTimeoutThreshold = value; }
        }

        private static List<string> userAgents;
        /// <summary>
        /// Read/Write. A list of User Agents to cycle through when making requests
        /// </summary>
        public static List<string> UserAgents
        {
            get { return userAgents; }
            set { userAgents = value; }
        }

        private static WebProxy proxy;
        /// <summary>
        /// Read/Write. The HTTP Proxy configuration to use for making requests
        /// </summary>
        public static WebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        /// <summary>
        /// Read/Write. The capacity of the download queue
        /// </summary>
        public static int QueueLimit
        {
            get { return DownloadQueue.GetCapacity(); }
            set { DownloadQueue.SetCapacity(value); }
        }

        #endregion Config

        static DownloadManager()
        {
            // The setter forwards to DownloadQueue.SetCapacity, so this also sizes the shared
            // queue.
            DownloadManager.QueueLimit = 25;
            DownloadManager.ConcurrentDownloadLimit = 4;
            DownloadManager.AutoCleanup = true;
            DownloadManager.AutoCleanupSequential = true;
            DownloadManager.JobRetryLimit = 3;
            // 25 * 1000 ms gives 25 seconds between retry attempts.
            DownloadManager.JobRetryInterval = 25 * 1000;
            DownloadManager.JobTimeoutThreshold = 10 * 1000;

            // Set up the default user agents
            DownloadManager.UserAgents = new List<string>() {
                "Download Manager " + AgentInfo.FileVersion + ", OS: " + OSInfo.GetOsInfo()
            };
        }

        /// <summary>
        /// Adds a new download.
        /// 
        /// The newly created download will either be started immediately or queued,
        /// depending on whether or not the download manager is at its concurrent download
        /// limit.
        /// 
        /// If I could only put one task in this documentation - assume that anything that
        /// gets returned from one of our methods could be returned as 'null'. Check all
        /// return values and make sure that they aren't null before accessing them. The only
        /// exception to this will be methods that contain 'force' in their names.
        /// </summary>
        /// <param name="job">The job to add</param>
        public static void AddDownload(FileDownloadJob job)
        {
            lock (locker)
            {
                log.Debug("Adding new job: " + job.FileDownload.Name);

                // A duplicate source URL throws before any handler is attached or anything is
                // queued, so the rejected job is left untouched.
                if (DownloadQueue.ContainsSourceUrl(job.FileDownload.SourceURL))
                {
                    throw new ApplicationException(String.Format("URL '{0}' has already been downloaded under context '{1}'", job.FileDownload.SourceURL, job.Context));
                }

                // Handlers are attached before enqueueing, so completion and failure are reported
                // back here for cleanup and for starting the next job.
                job.completedCallback += OnFinish;
                job.errorCallback += OnError;

                // These values are copied onto the job when it is added. Changing the manager
                // settings later affects only jobs added afterwards.
                job.RetryLimit = DownloadManager.JobRetryLimit;
                job.SetBrokenWaitMilliseconds(DownloadManager.JobRetryInterval);
                job.TimeoutThreshold = DownloadManager.JobTimeoutThreshold;
                job.Proxy = DownloadManager.Proxy;
                // Each job gets a random agent. UserAgents must be non-null with at least one
                // entry, or the index throws.
                job.SetUserAgent(DownloadManager.UserAgents[new Random().Next(DownloadManager.UserAgents.Count)]);

                DownloadQueue.Enqueue(job);
                // Subscribers run while the lock is held.
                if(OnJobAdded != null) OnJobAdded(job);

                bool startJob = false;
                if (DownloadQueue.CountInProgress() < DownloadManager.ConcurrentDownloadLimit)
                {
                    startJob = true;
                }
                else
                {
                    // If the job being added supports resuming then we know that we can
                    // pause/stop/resume it without worry. In this case, se can check our existing queue
                    // of in progress jobs, and if any of them are lower priority and ALSO support resuming
                    // requeue them to make way for the higher-priority one.
                    foreach (FileDownloadJob existingJob in DownloadQueue.GetJobsInState(FileDownloadJob.DownloadState.INPROGRESS))
                    {
                        // A job displaces at most one running job, and only one that is resumable
                        // and has a strictly higher numeric priority (HIGH = 1). For example,
                        // priority 1 requeues a resumable priority-2 job, but equal priorities never
                        // displace each other.
                        if (existingJob.SupportsResume && existingJob.Priority > job.Priority)
                        {
                            existingJob.Requeue();
                            startJob = true;
                            break;
                        }
                    }
                }

                // Even with a free slot, the job starts only if the manager is started and
                // DownloadQueue.IsReady allows it. Otherwise it stays in the queue for
                // TryStartNextJob to pick up.
                if (DownloadManager.Started && startJob && DownloadQueue.IsReady(job))
                    new Thread(job.Start).Start();
            }
        }

        /// <summary>
        /// Removes the specified download if it is in the queue
        /// </summary>
        /// <param name="id">The ID of the download</param>
        public static void RemoveDownload(Guid id)
        {
            lock (locker)
            {
                FileDownloadJob job = DownloadQueue.FindById(id);
                if (job == null)
                    return;

                // Only a running job is stopped first. Jobs in any other state are simply dropped.
                if (job.State == FileDownloadJob.DownloadState.INPROGRESS)
                    job.Stop();

                DownloadQueue.RemoveById(id);
            }
        }

        /// <summary>
        /// Removes the specified download, as well as any children attached to it
        /// </summary>
        /// <param name="id">The ID of the download</param>
        public static void RemoveDownloadRecursive(Guid id)
        {
            lock (locker)
            {
                // Dependents are cancelled before the job itself is removed. RemoveDownload
                // re-enters the same lock.
                DownloadQueue.CancelDependents(id);
                RemoveDownload(id);
   }
  }

  /// <summary>
  /// Forces a download to start, immediately.
  /// </summary>
  /// <param name="id">The ID of the download</param>
  public static void ForceStart(Guid id)
  {
   lock (locker)
   {
    FileDownloadJob job = DownloadQueue.FindById(id);
    if (job != null)
    {
     // This skips both the concurrent limit and the IsReady check. The job runs on a new thread.
     new Thread(job.Start).Start();
    }
   }
  }

  /// <summary>
  /// Pauses the specified download
  /// </summary>
  /// <param name="id">The ID of the download to pause</param>
  public static void PauseDownload(Guid id)
  {
   lock (locker)
   {
    FileDownloadJob job = DownloadQueue.FindById(id);
    if (job != null)
    {
     job.Pause();
    }
   }
  }

  /// <summary>
  /// Resumes a paused download
  /// </summary>
  /// <param name="id">The ID of the download to resume</param>
  public static void ResumeDownload(Guid id)
  {
   lock (locker)
   {
    FileDownloadJob job = DownloadQueue.FindById(id);
    // Unlike ForceStart, this respects the concurrent limit. At the limit the call does nothing.
    if (job != null && DownloadQueue.CountInProgress() < DownloadManager.ConcurrentDownloadLimit)
    {
     new Thread(job.Start).Start();
    }
   }
  }

  /// <summary>
  /// Stops the specified download.
  /// 
  /// Depending on implementation, this will either be just like pausing, or it could
  /// be a full abort of the connection, with no hope of resuming later (job will be completed
  /// in Cancelled state and removed from our control)
  /// </summary>
  /// <param name="id">The ID of the download to stop</param>
  public static void StopDownload(Guid id)
  {
   lock (locker)
   {
    FileDownloadJob job = DownloadQueue.FindById(id);
    if (job != null)
    {
     job.Stop();
    }
   }
  }

  /// <summary>
  /// Gets the next downlaod from the requested state.
  /// 
  /// This method will use any priority sorting provided to find the next
  /// desired download
  /// </summary>
  /// <param name="state">The state to look through</param>
  /// <returns>The next job waiting in the desired state</returns>
  public static FileDownloadJob GetNextJob(FileDownloadJob.DownloadState state)
  {
   lock (locker)
   {
    return DownloadQueue.FindNextReady(state);
   }
  }

  /// <summary>
  /// Gets the download matching the specified ID, if it is still in the queue
  /// </summary>
  /// <param name="id">The id of the download to get</param>
  /// <returns>The requested download, or null</returns>
  public static FileDownloadJob GetJobByID(Guid id)
  {
   lock (locker)
   {
    return DownloadQueue.FindById(id);
   }
  }

  /// <summary>
  /// Gets a list of downloads in the requested state from the download queue
  /// </summary>
  /// <param name="state">The state of jobs we should get</param>
  /// <returns>A list of jobs in the requested state</returns>
  public static List<FileDownloadJob> GetByState(FileDownloadJob.DownloadState state)
  {
   lock (locker)
   {
    return DownloadQueue.GetJobsInState(state);
   }
  }

  /// <summary>
  /// Returns a list of all jobs in the download queue
  /// </summary>
  /// <returns>A list of all jobs</returns>
  public static List<FileDownloadJob> GetAll()
  {
   lock (locker)
   {
    return DownloadQueue.GetAll();
   }
  }

  /// <summary>
  /// Gets a list of jobs in the specified context.
  /// </summary>
  /// <param name="context">The context to search for</param>
  /// <returns>A list of jobs with a matching context</returns>
  public static List<FileDownloadJob> GetByContext(Object context)
  {
   lock (locker)
   {
    return DownloadQueue.GetByContext(context);
   }
  }

  /// <summary>
  /// Removes any completed downloads from the queue
  /// </summary>
  public static void ClearFinished()
  {
   lock (locker)
   {
    List<FileDownloadJob> finishedJobs = DownloadQueue.GetJobsInState(FileDownloadJob.DownloadState.COMPLETED);
    foreach (FileDownloadJob job in finishedJobs)
    {
     DownloadQueue.RemoveById(job.FileDownload.ID);
    }
   }
  }

  /// <summary>
  /// Removes any broken downloads from the queue
  /// </summary>
  public static void ClearDeadJobs()
  {
   lock (locker)
   {
    List<FileDownloadJob> brokenJobs = DownloadQueue.GetJobsInState(FileDownloadJob.DownloadState.BROKEN);
    foreach (FileDownloadJob job in brokenJobs)
    {
     DownloadQueue.RemoveById(job.FileDownload.ID);
    }
   }
  }

  /// <summary>
  /// Tries to start the next job in the queue that is in the requested state.
  /// 
  /// This method will do nothing if there aren't any available jobs in the requested
  /// state, if we are currently at our concurrent download limit, or if the manager is paused
  /// </summary>
  /// <param name="state">The state we should look for more downloads in</param>
  public static void TryStartNextJob(FileDownloadJob.DownloadState state)
  {
   // Starts at most one job per call. Start and Resume call it repeatedly to fill several slots.
   lock (locker)
   {
    FileDownloadJob nextJob = GetNextJob(state);
    if (nextJob != null && DownloadManager.Started && DownloadQueue.CountInProgress() < DownloadManager.ConcurrentDownloadLimit)
    {
        log.Debug("Starting next job: " + nextJob.FileDownload.Name);
        new Thread(nextJob.Start).Start();
    }
   }
  }

        /// <summary>
        /// The context is cast to FileDownloadJob, so it must be the job that finished.
        /// AutoCleanupSequential is not consulted here, so only the finished job itself is removed.
        /// </summary>
        private static void OnFinish(object context)
        {
         if (DownloadManager.AutoCleanup)
         {
          DownloadQueue.RemoveById(((FileDownloadJob)context).FileDownload.ID);
         }

         TryStartNextJob(FileDownloadJob.DownloadState.QUEUED);
        }

        /// <summary>
        /// Called when a download has failed.
        /// 
        /// This method will cleanup the job if that is enabled (and if its sequential cleanup, its dependent jobs too)
        /// and will start the next job in the download queue
        /// </summary>
        /// <param name="context">The job that failed</param>
        private static void OnError(object context)
        {
            FileDownloadJob job = (FileDownloadJob)context;
            if (DownloadManager.AutoCleanup)
            {
                if (DownloadManager.AutoCleanupSequential)
                {
                    // With sequential cleanup, the failed job's dependents are cancelled before
                    // the job itself is removed.
                    DownloadQueue.CancelDependents(job.FileDownload.ID);
                }

                DownloadQueue.RemoveById(job.FileDownload.ID);
            }

            // This runs whether or not cleanup is enabled, so a queued job can take the failed
            // job's slot.
            TryStartNextJob(FileDownloadJob.DownloadState.QUEUED);
        }

        /// <summary>
        /// Enables the download manager.
        /// 
        /// After this completes, the downloader will attempt to start the next download in
        /// the queue (if there is one), subject to the concurrent download restriction.
        /// </summary>
        public static void Start()
        {
            lock(locker)
            {
                // Start any inactive jobs, up to any concurrent job limit
                if (!DownloadManager.Started)
                {
                    // Set first, as TryStartNextJob starts nothing while the manager is paused.
                    // A second Start call then does nothing.
                    DownloadManager.Started = true;

                    // j is computed once as the number of free slots. For example, a limit of 4
                    // with 1 running gives 3 attempts. If more jobs are running than the limit
                    // allows, j is negative and nothing starts. Each attempt rechecks the limit
                    // inside TryStartNextJob.
                    for (int i = 0, j = DownloadManager.ConcurrentDownloadLimit - DownloadQueue.CountInProgress(); i < j; i++)
                        DownloadManager.TryStartNextJob(FileDownloadJob.DownloadState.QUEUED);
                }
            }
        }

        /// <summary>
        /// Resumes the Download Manager.
        /// 
        /// This method will restart any downloads up to the concurrent download limit,
        /// unlike the start method, which only checks for downloads in the queued status
        /// </summary>
        public static void Resume()
        {
            lock(locker)
            {
                if (!DownloadManager.Started)
                {
                    DownloadManager.Started = true;

                    // Uses the same slot count as Start and takes PAUSED jobs first; slots left
                    // over go to jobs queued while the manager was paused.
                    for (int i = 0, j = DownloadManager.ConcurrentDownloadLimit - DownloadQueue.CountInProgress(); i < j; i++)
                        DownloadManager.TryStartNextJob(DownloadManager.GetNextJob(FileDownloadJob.DownloadState.PAUSED) != null ? FileDownloadJob.DownloadState.PAUSED : FileDownloadJob.DownloadState.QUEUED);
                }
            }
        }

        /// <summary>
        /// Pauses downloads and prevents the manager from starting more downloads
        /// </summary>
        public static void Pause()
        {
            lock (locker)
            {
                if (DownloadManager.Started)
                {
                    // Only running jobs are paused. The flag is cleared afterwards so that Start
                    // and Resume will act again.
                    List<FileDownloadJob> activeDownloads = DownloadQueue.GetJobsInState(FileDownloadJob.DownloadState.INPROGRESS);
                    foreach (FileDownloadJob download in activeDownloads)
                    {
                        download.Pause();
                    }

                    log.DebugFormat("Download Manager paused...");
                    DownloadManager.Started = false;
                }
            }
        }

        /// <summary>
        /// Stops downloads and prevents the manager from starting more downloads.
        /// Also clears the download queue, meaning that none of the pending downloads
        /// will be resumed after a restart
        /// </summary>
        public static void ShutDown()
        {
            log.DebugFormat("shutting down ....");
            lock (locker)
            {

                // Running jobs are stopped before the queue is cleared. After this, Start or
                // Resume run their pass over an empty queue.
                List<FileDownloadJob> activeDownloads = DownloadQueue.GetJobsInState(FileDownloadJob.DownloadState.INPROGRESS);
                foreach (FileDownloadJob download in activeDownloads)
                {
                    download.Stop();
                }

                DownloadQueue.Clear();
                DownloadManager.Started = false;
            }
        }

        /// <summary>
        /// Adds a User Agent to the list of possible UAs to use
        /// </summary>
        /// <param name="userAgent"></param>
        public static void AddUserAgent(string userAgent)
        {
            lock (locker)
            {
                // The UserAgents setter can leave the list null, so it is recreated here.
                if (DownloadManager.userAgents == null)
                    DownloadManager.userAgents = new List<string>();

                DownloadManager.userAgents.Add(userAgent);
            }
        }

        /// <summary>
        /// Removes a specific user agent from the list of available UAs
        /// </summary>
        /// <param name="userAgent">The user agent to remove</param>
        public static void RemoveUserAgent(string userAgent)
        {
            lock (locker)
            {
                // Remove deletes only the first match, so an agent added twice is still present
                // afterwards. Removing the last agent leaves an empty list, and AddDownload then
                // throws when it picks an agent.
                if (DownloadManager.userAgents != null && DownloadManager.userAgents.Contains(userAgent))
                {
                    DownloadManager.userAgents.Remove(userAgent);
                }
            }
        }
    }
}
