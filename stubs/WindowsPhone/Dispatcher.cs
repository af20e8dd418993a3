// Stand-in for the phone platform's UI thread: Deployment.Current.Dispatcher owns one thread
// that runs the queued calls in order.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public System.Windows.Threading.Dispatcher Dispatcher { get; } = new System.Windows.Threading.Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        public Dispatcher()
        {
            thread = new Thread(() =>
            {
                foreach (Action a in queue.GetConsumingEnumerable())
                    a();
            });
            thread.IsBackground = true;
            thread.Name = "UI";
            thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        /// <summary>
        /// The platform's BeginInvoke returns a DispatcherOperation; this one returns nothing.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }
    }
}
