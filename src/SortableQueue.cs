/*
 * Keeps a deduplicating work queue: waiting items sit in an ordered list, and each dequeued item
 * moves into an active set until Deactivate releases it. Enqueue refuses active items, moves an
 * item that is already waiting to the front, and appends anything new. Each item cycles through
 * Enqueue, TryDequeue and Deactivate before it can be queued again. All changes lock on one shared
 * object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Alledor
{
    [DebuggerDisplay("Inactive={queue.Count} Active={activeQueue.Count}")]
    class SortableQueue<T> : IDisposable
    {
        private bool disposed = false;
        private List<T> queue;
        /// <summary>
        /// Holds items handed out by TryDequeue, matched by T's equality, until Deactivate removes
        /// them.
        /// </summary>
        private HashSet<T> activeQueue;

        /// <summary>
        /// Counts only waiting items, not active ones.
        /// </summary>
        public int Count => queue.Count;
        public bool IsEmpty => (queue.Count == 0);
        public bool NoActive => (activeQueue.Count == 0);
        private readonly object sync = new object();

        public SortableQueue()
        {
            queue = new List<T>();
            activeQueue = new HashSet<T>();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The flag is set first, so a second Dispose call does nothing.
                disposed = true;
                if (disposing)
                {
                    lock (sync)
                    {
                        queue.Clear();
                        activeQueue.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// オブジェクトを末尾にエンキューする
        /// </summary>
        /// <param name="item">エンキューするオブジェクト</param>
        /// <returns>true=正常にエンキューした false=正常にエンキューしなかった</returns>
        public bool Enqueue(T item)
        {
            lock (sync)
            {
                // アクティブなキューに存在する場合はエンキューしない
                if (activeQueue.Contains(item))
                    return false;
                // 不活性キューに存在する場合はその位置から先頭に移動する
                int index = queue.IndexOf(item);
                // Example: with waiting list [a,b,c], Enqueue(c) finds index 2 and reorders the
                // list to [c,a,b].
                if (index != -1)
                {
                    if (0 < index)
                    {
                        queue.RemoveAt(index);
                        queue.Insert(0, item);
                    }
                    // False here means the item was not newly added, even when it was moved to the
                    // front.
                    return false;
                }
                // どこにも存在しない場合は末尾に追加する
                queue.Add(item);
            }
            return true;
        }

        /// <summary>
        /// キューの先頭のオブジェクトを取り出す
        /// </summary>
        /// <param name="result">取り出したオブジェクト</param>
        /// <returns>true=取り出しに成功した false=取り出しに失敗した</returns>
        public bool TryDequeue(out T result)
        {
            lock (sync)
            {
                if (0 < queue.Count)
                {
                    result = queue[0];
                    queue.RemoveAt(0);
                    // The item stays active, so Enqueue of it returns false until Deactivate is
                    // called.
                    activeQueue.Add(result);
                    return true;
                }
            }
            result = default(T);
            return false;
        }

        /// <summary>
        /// アクティブなキューからオブジェクトを除外する
        /// </summary>
        /// <param name="item">除外するオブジェクト</param>
        public void Deactivate(T item)
        {
            lock (sync)
            {
                // Removing an item that is not active does nothing.
                activeQueue.Remove(item);
            }
        }
    }
}
