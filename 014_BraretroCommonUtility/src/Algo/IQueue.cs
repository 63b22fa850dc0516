using System.Collections.Generic;

namespace Braretro.Common.Utility.Algo
{
    public interface IQueue<T> : IEnumerable<T>
    {
        int Count { get; }
        void Enqueue(T item);
        T Dequeue();
        void Clear();
    }

    public enum EnqueueResult
    {
        Success,
        QueueFull,
        ErrorDisposed,
        Error
    }
}
