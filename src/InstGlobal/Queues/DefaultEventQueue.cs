/*
 * Runs queued actions one at a time, in the order they were added, on a single background thread
 * that each instance starts in its constructor. Enqueue blocks while capacity actions are already
 * waiting. If an action throws, the exception is logged with the thread name and the loop moves on
 * to the next action.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using InstInterface;

namespace InstGlobal.Queues
{
    /// <summary>
    /// Очередь действий: один фоновый поток выполняет их по порядку.
    /// </summary>
    public class DefaultEventQueue
    {
        private readonly BlockingCollection<Action> actions;

        public DefaultEventQueue(string name, int capacity)
        {
            actions = new BlockingCollection<Action>(capacity);
            new Thread(Run) { Name = name, IsBackground = true }.Start();
        }

        public void Enqueue(Action action)
        {
            actions.Add(action);
        }

        private void Run()
        {
            foreach (var action in actions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger.Write("Ошибка в очереди " + Thread.CurrentThread.Name + ": ", e);
                }
            }
        }
    }
}
