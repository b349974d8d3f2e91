/*
 * Priority queue of actions keyed by an int priority, with Enqueue and Dequeue serialized on the
 * queue's lock; Enqueue without a priority uses 0.
 */
using bralatra.collections;
using System;
using System.Linq;

namespace bralatra.threading
{
    public class TaskQueue
    {
        private BTreeValueList<int, Action> queue = new BTreeValueList<int, Action>();
        
        public TaskQueue()
        {
        }

        public bool Empty { get => queue.Keys.Count() == 0; }
        public void Enqueue(Action action)
        {
            Enqueue(0, action);
        }

        public void Enqueue(int priority, Action action)
        {
            lock (queue)
            {
                // Any existing entry for this action at this priority is taken out first, so
                // enqueuing it again does not leave two entries.
                queue.TryRemove(priority, action);
                queue.Add(priority, action);
            }
        }

        public Action Dequeue()
        {
            lock (queue)
            {
                return queue.Shift();
            }
        }
    }
}
