/*
 * Keeps a bounded, in-memory log of timestamped diagnostic messages and returns them with a thread
 * pool reading as an anonymous object for serialization. Add enqueues an entry and trims the
 * oldest ones once the shared counter passes Capacity. GetSnapshot reads the newest entries,
 * optionally filtered by category, alongside current worker and completion-port thread figures.
 * All state is static, so every caller shares one buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Allevik.Framework.WebApp.Diagnostics
{
    /// <summary>
    /// Processor thread / thread pool konusunu göstermek icin kucuk
    /// in-memory perfmon buffer. Bu sinif sadece diagnostics/perfmon icindir.
    /// Normal uygulama akislarini bloke etmez; queue dolarsa en eski kayitlari siler.
    /// </summary>
    public static class PerfMonitorBuffer
    {
        public const int DefaultCapacity = 500;
        public const string FixedTransactionId = "PERF_CPU_THREAD_DIAG";

        private static readonly ConcurrentQueue<PerfEntry> _entries = new ConcurrentQueue<PerfEntry>();
        /// <summary>
        /// Mirrors the queue length, updated with Interlocked, so Add can compare it to the
        /// capacity while trimming.
        /// </summary>
        private static int _count;
        private static int _capacity = DefaultCapacity;

        public static int Capacity
        {
            get { return _capacity; }
            // Zero or a negative value falls back to 500; lowering the capacity drops nothing
            // until the next Add trims.
            set { _capacity = value > 0 ? value : DefaultCapacity; }
        }

        public class PerfEntry
        {
            public DateTime Logged { get; set; }
            public string Category { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Null category or message is stored as an empty string, and any exception is swallowed so
        /// callers never see a failure here.
        /// </summary>
        public static void Add(string category, string message)
        {
            try
            {
                _entries.Enqueue(new PerfEntry
                {
                    Logged = DateTime.Now,
                    Category = category ?? "",
                    Message = message ?? ""
                });

                Interlocked.Increment(ref _count);

                PerfEntry removed;
                // Removes oldest entries first; with capacity 500, the 501st Add dequeues exactly
                // one entry, bringing the count back to 500.
                while (_count > _capacity && _entries.TryDequeue(out removed))
                {
                    Interlocked.Decrement(ref _count);
                }
            }
            catch
            {
                // Diagnostics buffer hic bir zaman uygulama akisini bozmamali.
            }
        }

        public static object GetSnapshot(int take = 100, string category = null)
        {
            // Take is clamped: 0 or -5 becomes 100, and 800 becomes the capacity, e.g. 500.
            if (take <= 0) take = 100;
            if (take > _capacity) take = _capacity;

            // Reversing the queue's enumeration puts the newest entries first, so Take returns the
            // most recent ones.
            IEnumerable<PerfEntry> q = _entries.Reverse();

            // Null or whitespace means no filter; otherwise the match ignores case, so "cpu"
            // matches "CPU".
            if (!String.IsNullOrWhiteSpace(category))
            {
                q = q.Where(x => String.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase));
            }

            var items = q.Take(take).ToList();

            return new
            {
                transactionId = FixedTransactionId,
                serverName = Environment.MachineName,
                generatedAt = DateTime.Now,
                count = _count,
                capacity = _capacity,
                take = take,
                category = category,
                threadPool = GetThreadPoolSnapshotObject(),
                items = items.Select(x => new
                {
                    logged = x.Logged,
                    category = x.Category,
                    message = x.Message
                })
            };
        }

        private static object GetThreadPoolSnapshotObject()
        {
            int workerAvailable, completionAvailable;
            int workerMax, completionMax;
            int workerMin, completionMin;

            ThreadPool.GetAvailableThreads(out workerAvailable, out completionAvailable);
            ThreadPool.GetMaxThreads(out workerMax, out completionMax);
            ThreadPool.GetMinThreads(out workerMin, out completionMin);

            return new
            {
                workerInUse = workerMax - workerAvailable,
                workerMax = workerMax,
                workerMin = workerMin,
                workerAvailable = workerAvailable,
                completionInUse = completionMax - completionAvailable,
                completionMax = completionMax,
                completionMin = completionMin,
                completionAvailable = completionAvailable,
                threadCount = ThreadPool.ThreadCount,
                pendingWorkItemCount = ThreadPool.PendingWorkItemCount
            };
        }
    }
}
