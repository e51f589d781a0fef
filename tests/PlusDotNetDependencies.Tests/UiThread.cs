using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PlusDotNetDependencies.Tests
{
    // One STA thread with a message loop for the whole run, as the host has: WinForms Timers and Forms made on it
    // (MT's timer, the Tilda form, the Segal caller ID's timer) tick and get their messages. MT is a singleton: it lives here.
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = Start();

        public static T Run<T>(Func<T> create)
        {
            var done = new TaskCompletionSource<T>();
            Work.Add(() =>
            {
                try { done.SetResult(create()); } catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.Result;
        }

        private static BlockingCollection<Action> Start()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                while (true)
                {
                    Application.DoEvents();
                    if (work.TryTake(out var action, 20))
                    {
                        action();
                    }
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }
    }
}
