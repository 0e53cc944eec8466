/*
 * Keeps the download jobs in one list, guarded by locking on that list, while other threads add or
 * remove jobs. Jobs are added up to a capacity. They are picked for execution by priority, due
 * schedule, state and whether their prerequisite download has completed. They can be looked up by
 * id, state, context, source URL or dependency. Queries return new lists, so callers can iterate
 * them and remove from the queue without touching the shared list.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DownloadQueueCore
{
    internal class JobQueue
    {
        private readonly List<FileDownloadJob> _jobs;

        /// <summary>
        /// Starts at 0, so Add rejects every job until SetCapacity sets a positive limit.
        /// </summary>
        private int _capacity;

        public int GetCapacity()
        {
            return _capacity;
        }

        public void SetCapacity(int capacity)
        {
            _capacity = capacity;
        }

        public JobQueue()
        {
            _jobs = new List<FileDownloadJob>();
        }

        public int GetCount()
        {
            lock (_jobs)
            {
                return this._jobs.Count;
            }
        }

        public void Add(FileDownloadJob job)
        {
            lock (_jobs)
            {
                if (GetCount() >= GetCapacity())
                {
                    Console.WriteLine("El número de trabajos en cola para descarga supera la capacidad de la QueueRuler.");
                    return;
                }

                // A job the list already contains is skipped silently, so adding the same job
                // twice leaves one entry.
                if (!_jobs.Contains(job))
                    _jobs.Add(job);
            }
        }

        public void AddJobs(List<FileDownloadJob> jobs)
        {
            lock (_jobs)
            {
                // Capacity is checked once here and again by each Add. With capacity 3, two queued
                // jobs and a batch of four, one job is added and the other three are dropped, each
                // with a message.
                if (GetCount() >= GetCapacity())
                {
                    Console.WriteLine("El número de trabajos en cola para descarga supera la capacidad de la QueueRuler.");
                    return;
                }

                foreach (var item in jobs)
                {
                    Add(item);
                }
            }
        }

        public void Remove(FileDownloadJob job)
        {
            lock (_jobs)
            {
                if (_jobs.Contains(job))
                    _jobs.Remove(job);
            }
        }

        /// <summary>
        /// Each job is removed under its own lock, one at a time; a job not in the list is skipped.
        /// </summary>
        public void RemoveRange(List<FileDownloadJob> jobs)
        {
            foreach (var item in jobs)
            {
                Remove(item);
            }
        }

        public FileDownloadJob FindNextReady(FileDownloadJob.DownloadState state)
        {
            FileDownloadJob job = null;

            lock (_jobs)
            {
                // Sorting reorders the shared list itself by ascending Priority, so the lowest
                // value is tried first. Later GetAll calls also see this order.
                _jobs.Sort((x, y) => x.Priority.CompareTo(y.Priority));

                if (_jobs.Count > 0)
                {
                    foreach (var item in _jobs)
                    {
                        // A job qualifies only if its Schedule is now or past, its State matches
                        // and IsReady holds. The first such job in priority order is returned, and
                        // null means none qualified.
                        if (item.Schedule <= DateTime.Now && item.State == state && IsReady(item))
                        {
                            job = item;
                            break;
                        }
                    }
                }

            }

            return job;
        }

        public bool IsReady(FileDownloadJob job)
        {
            bool result;

            lock (_jobs)
            {
                result = true;

                // Guid.Empty means no prerequisite. Otherwise the job waits only while a queued
                // job with that download ID is not COMPLETED. If the prerequisite job is absent
                // from the list, the job counts as ready.
                if (job.Prerequisite != Guid.Empty)
                {
                    foreach (var item in _jobs)
                    {
                        if (item.FileDownload.ID == job.Prerequisite && item.State != FileDownloadJob.DownloadState.COMPLETED)
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns only direct dependents, those whose Prerequisite equals fdID, in a fresh list.
        /// </summary>
        public List<FileDownloadJob> GetDependents(Guid fdID)
        {
            List<FileDownloadJob> depJobs;

            lock (_jobs)
            {
                depJobs = new List<FileDownloadJob>();

                foreach (var item in _jobs)
                {
                    if (item.Prerequisite == fdID)
                        depJobs.Add(item);
                }
            }

            return depJobs;
        }

        public List<FileDownloadJob> GetByState(FileDownloadJob.DownloadState state)
        {
            List<FileDownloadJob> stateJobs = new List<FileDownloadJob>();

            lock (_jobs)
            {
                foreach (var item in _jobs)
                {
                    if (item.State == state)
                    {
                        stateJobs.Add(item);
                    }
                }
            }

            return stateJobs;
        }

        public FileDownloadJob FindById(Guid id)
        {
            FileDownloadJob result;

            lock (_jobs)
            {
                result = null;

                foreach (var item in _jobs)
                {
                    if (item.FileDownload.ID == id)
                    {
                        result = item;

                        break;
                    }
                }
            }

            return result;
        }

        public List<FileDownloadJob> GetAll()
        {
            lock (_jobs)
            {
                return new List<FileDownloadJob>(_jobs);
            }
        }

        public List<FileDownloadJob> GetByContext(object context)
        {
            List<FileDownloadJob> contextJobs;

            lock (_jobs)
            {
                contextJobs = new List<FileDownloadJob>();

                foreach (var item in _jobs)
                {
                    // Jobs with a null Context never match. Matching uses the job's
                    // Context.Equals, so whether this is reference or value equality depends on
                    // the context's type.
                    if (item.Context != null && item.Context.Equals(context))
                        contextJobs.Add(item);
                }
            }

            return contextJobs;
        }

        public void Clear()
        {
            lock (_jobs)
            {
                _jobs.Clear();
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality, so URLs that differ only in case are
        /// treated as distinct.
        /// </summary>
        public bool ContainsSourceUrl(string sourceURL)
        {
            bool exist = false;

            lock (_jobs)
            {
                foreach (var item in _jobs)
                {
                    if (item.FileDownload.SourceURL == sourceURL)
                    {
                        exist = true;
                        break;
                    }
                }
            }

            return exist;
        }
    }
}
