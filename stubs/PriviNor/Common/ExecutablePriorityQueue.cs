// Stand-in for the work queue of the CFX Manager assemblies (PriviNor.Common): the analysis steps
// an engine has queued, run in order.
using System;
using System.Collections.Generic;

namespace PriviNor.Common
{
    public class ExecutablePriorityQueue
    {
        private readonly Queue<Action> m_Queue = new Queue<Action>();
        private bool m_Aborting;

        public void Enqueue(Action item)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Runs the queued items in order until none is left or the queue is aborting.
        /// </summary>
        public void Execute()
        {
            while (true)
            {
                Action item;
                lock (m_Queue)
                {
                    if (m_Aborting || m_Queue.Count == 0)
                    {
                        return;
                    }
                    item = m_Queue.Dequeue();
                }
                item();
            }
        }

        public void SetAbortingFlag(bool aborting)
        {
            m_Aborting = aborting;
        }

        public void Clear()
        {
            lock (m_Queue)
            {
                m_Queue.Clear();
            }
        }
    }
}
