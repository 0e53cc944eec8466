/*
 * Exposes one process-wide job queue through static methods; the queue is created once in the
 * static constructor and shared by every caller. Most methods pass straight through to it. The
 * removal helpers look jobs up before removing them, and the cancel helper walks dependents
 * recursively. Because the queue's capacity starts at zero, SetCapacity has to be called before
 * Enqueue or EnqueueRange can add anything.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using DownloadQueueCore;
using System;
using System.Collections.Generic;

namespace DownloadQueueApi
{
    internal static class DownloadQueue
    {
        private static readonly JobQueue jobs;

        public static int GetCapacity()
        {
            return jobs.GetCapacity();
        }

        public static int CountInProgress()
        {
            return jobs.GetByState(FileDownloadJob.DownloadState.INPROGRESS).Count;
        }

        public static int CountCompleted()
        {
            return jobs.GetByState(FileDownloadJob.DownloadState.COMPLETED).Count;
        }

        public static void SetCapacity(int capacity)
        {
            jobs.SetCapacity(capacity);
        }

        // Static
        static DownloadQueue()
        {
            jobs = new JobQueue();
        }


        #region Jobs

        public static void Enqueue(FileDownloadJob job)
        {
            jobs.Add(job);
        }

        public static void EnqueueRange(List<FileDownloadJob> jobs)
        {
            DownloadQueue.jobs.AddJobs(jobs);
        }

        public static void RemoveById(Guid id)
        {
            FileDownloadJob job = jobs.FindById(id);

            if (job != null)
                jobs.Remove(job);
        }

        /// <summary>
        /// Ids with no matching job are skipped rather than raising an error.
        /// </summary>
        public static void RemoveByIds(List<Guid> ids)
        {
            foreach (Guid id in ids)
            {
                FileDownloadJob job = jobs.FindById(id);

                if (job != null)
                    jobs.Remove(job);
            }
        }

        /// <summary>
        /// Removes only the jobs whose Prerequisite is this id; their own dependents stay queued,
        /// unlike with CancelDependents.
        /// </summary>
        public static void RemoveDependents(Guid id)
        {
            var depJobs = jobs.GetDependents(id);

            jobs.RemoveRange(depJobs);
        }

        /// <summary>
        /// Detiene y elimina en cascada todos los Jobs que dependen del FileDownload indicado
        /// </summary>
        /// <param name="id">Id del FileDownload del que dependen los Jobs a eliminar</param>
        public static void CancelDependents(Guid id)
        {
            var depJobs = jobs.GetDependents(id);

            // depJobs is a separate list, so removing from the queue inside this loop is allowed.
            // Each dependent is stopped, and its own dependents are cancelled before it is
            // removed. For a chain where B needs A and C needs B, cancelling A stops B and then C,
            // and removes C before B.
            foreach (var depJob in depJobs)
            {
                depJob.Stop();

                CancelDependents(depJob.FileDownload.ID);

                jobs.Remove(depJob);
            }
        }

        public static FileDownloadJob FindById(Guid id)
        {
            return jobs.FindById(id);
        }

        /// <summary>
        /// Returns null when no job is due; JobQueue.FindNextReady decides the priority order.
        /// </summary>
        public static FileDownloadJob FindNextReady(FileDownloadJob.DownloadState state)
        {
            return jobs.FindNextReady(state);
        }

        public static List<FileDownloadJob> GetAll()
        {
            return jobs.GetAll();
        }

        public static List<FileDownloadJob> GetJobsInState(FileDownloadJob.DownloadState state)
        {
            return jobs.GetByState(state);
        }

        public static void Clear()
        {
            jobs.Clear();
        }

        public static List<FileDownloadJob> GetByContext(object context)
        {
            return jobs.GetByContext(context);
        }

        public static bool ContainsSourceUrl(string sourceURL)
        {
            return jobs.ContainsSourceUrl(sourceURL);
        }

        public static bool IsReady(FileDownloadJob job)
        {
            return jobs.IsReady(job);
        }

        #endregion Jobs
    }
}
