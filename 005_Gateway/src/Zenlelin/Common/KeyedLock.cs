/*
 * Hands out one async mutex per key: AcquireLockAsync finds or creates the key's entry under a
 * global lock, counts the caller, then awaits the entry's one-slot semaphore outside that lock.
 * ReleaseLock frees the slot and drops the entry once its count of holders and waiters reaches
 * zero. Each completed acquire needs exactly one ReleaseLock with the same key; a null key is the
 * same key as the empty string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zenlelin.Common
{
    /// <summary>
    /// One asynchronous lock per key; a key's lock is dropped when no one holds or waits for it.
    /// </summary>
    public static class KeyedLock
    {
        private static readonly Dictionary<string, Entry> Locks = new Dictionary<string, Entry>();

        public static Task AcquireLockAsync(string key)
        {
            Entry entry;
            lock (Locks)
            {
                if (!Locks.TryGetValue(key ?? string.Empty, out entry))
                {
                    entry = new Entry();
                    Locks.Add(key ?? string.Empty, entry);
                }

                // Counted before waiting, so a concurrent release can't bring the count to zero
                // and remove the entry while this caller still waits on it.
                entry.Count++;
            }

            return entry.Semaphore.WaitAsync();
        }

        public static void ReleaseLock(string key)
        {
            lock (Locks)
            {
                if (!Locks.TryGetValue(key ?? string.Empty, out var entry))
                {
                    return;
                }

                entry.Semaphore.Release();
                if (--entry.Count == 0)
                {
                    Locks.Remove(key ?? string.Empty);
                }
            }
        }

        private sealed class Entry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

            public int Count;
        }
    }
}
