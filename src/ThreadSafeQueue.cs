/*
 * Wraps a Queue<T>, taking a lock on the instance for each operation, so one thread can enqueue
 * while another dequeues.
 */
using System.Collections.Generic;

namespace JalviLia
{
    class ThreadSafeQueue<T>
    {
        private volatile Queue<T> iq = new Queue<T>();

        public void Clear() { lock (this) iq.Clear(); }
        public void Enqueue(T m) { lock (this) iq.Enqueue(m);  }
        /// <summary>
        /// Returns false and hands back emptyval when the queue is empty, which lets callers loop
        /// until it is drained.
        /// </summary>
        public bool TryDequeue(out T ret, T emptyval) 
        {
            lock (this)
            {
                if (iq.Count > 0)
                {
                    ret = iq.Dequeue();
                    return true;
                }
            }
            ret = emptyval;
            return false; 
        }
    }
}
