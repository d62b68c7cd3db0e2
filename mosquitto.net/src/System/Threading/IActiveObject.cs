/*
 * Declares the contract for an object that is started and stopped and runs queued actions or
 * tasks, optionally after a delay.
 */
using System;
using System.Threading.Tasks;

namespace System.Threading
{
    public interface IActiveObject
    {
        void Start();
        void Stop();

        void Enqueue(Action action, int delay = 0);
        void Enqueue(Action action, Action callback, int delay = 0);
        void Enqueue(Task task, int delay = 0);
    }
}
