using System.Collections.Generic;

namespace FendeLia.General.Collections
{
    /// <summary>
    /// List that drops its oldest items once it holds more than maxSize, so it keeps the newest
    /// ones in the order they were added.
    /// </summary>
    public class MaxSizeList<T> : List<T>
    {
        private readonly int maxSize;

        public MaxSizeList(int maxSize)
        {
            this.maxSize = maxSize;
        }

        /// <summary>
        /// Locks the list itself, as log adapters call this from several threads.
        /// </summary>
        public void AddItemAndKeepMaxSize(T item)
        {
            lock (this)
            {
                Add(item);
                if (Count > maxSize)
                {
                    RemoveRange(0, Count - maxSize);
                }
            }
        }
    }
}
