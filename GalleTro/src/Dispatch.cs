/*
 * Queues parameterless actions, with parameters bound by closures at Add time, then runs the whole
 * queue in order on the UI thread through UiUtils.UI and empties it.
 */
using System;
using System.Collections.Generic;

namespace GalleTro
{
    public class Dispatch
    {
        public readonly List<Action> Actions = new List<Action>();

        public void Add(Action a)
        {
            Actions.Add(a);
        }

        /// <summary>
        /// The lambda captures param now, so later changes to a variable passed in do not affect
        /// the queued call.
        /// </summary>
        public void Add<T>(Action<T> a, T param)
        {
            Actions.Add(() => a(param));
        }

        public void Add<T1, T2>(Action<T1, T2> a, T1 p1, T2 p2)
        {
            Actions.Add(() => a(p1, p2));
        }

        public void Add<T1, T2, T3>(Action<T1, T2, T3> a, T1 p1, T2 p2, T3 p3)
        {
            Actions.Add(() => a(p1, p2, p3));
        }

        public void Add<T1, T2, T3, T4>(Action<T1, T2, T3, T4> a, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            Actions.Add(() => a(p1, p2, p3, p4));
        }

        public void Run()
        {
            // If Run is called off the UI thread the work is only queued, so actions added before
            // it executes also run; an action that calls Add on this instance during the loop
            // makes foreach throw.
            UiUtils.UI(() =>
            {
                foreach (Action action in Actions)
                {
                    action.Invoke();
                }
                // Reached only if every action returns normally; after an exception the queue
                // keeps all its actions.
                Actions.Clear();
            });

        }
    }
}
