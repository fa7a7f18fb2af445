/*
 * Tests a static dispatcher that queues work from any thread and runs it on the thread that pumps
 * messages. Each test calls InitDispatcher, queues tasks, then drives the queue with Pump and
 * checks what ran, in what order and on which thread. The dispatcher's state is shared, so
 * parallel test runs are turned off for the whole assembly. The one test that needs an
 * uninitialized dispatcher runs its checks in a new AppDomain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using org.talbetec.dispatching;
using Xunit;

// Dispatcher is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace org.talbetec.dispatching.tests
{
    public class DispatcherTests
    {
        /// <summary>
        /// Pumps this thread's messages, so that the dispatcher's timer ticks, until done or a few seconds pass.
        /// </summary>
        private static void Pump(Func<bool> done, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Pump returns quietly when time runs out, so a timeout shows up only as a failed
            // assertion after it; the default limit is 5000 ms.
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                // The short sleep keeps the loop from spinning a core flat out between DoEvents
                // calls.
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void InitDispatcher_StartsDispatchingAndAgainDropsWaitingTasks()
        {
            var ran = new List<string>();
            Assert.True(Dispatcher.InitDispatcher());
            Dispatcher.invoke(() => ran.Add("dropped"));
            // Calling InitDispatcher again before any pump clears the task queued just above, so
            // only "kept" ever runs.
            Assert.True(Dispatcher.InitDispatcher());
            Dispatcher.invoke(() => ran.Add("kept"));
            Pump(() => ran.Count > 0);
            Assert.Equal(new[] { "kept" }, ran);
        }

        [Fact]
        public void Invoke_FromAnotherThread_RunsOnThePumpingThreadInOrder()
        {
            var ran = new List<string>();
            int ranOn = 0;
            Dispatcher.InitDispatcher();
            var worker = new Thread(() =>
            {
                Dispatcher.invoke(() => { ran.Add("action"); ranOn = Thread.CurrentThread.ManagedThreadId; });
                // An empty argument array must behave like a call with no arguments.
                Dispatcher.invoke(() => ran.Add("empty args"), new object[0]);
                Dispatcher.invoke(new Task(() => ran.Add("task"), null));
            });
            worker.Start();
            worker.Join();
            Pump(() => ran.Count == 3);
            Assert.Equal(new[] { "action", "empty args", "task" }, ran);
            // The task stored its thread id, so this shows it ran on the pumping thread, not on
            // the worker.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, ranOn);

            // Two workers queue while this thread drains the queue: no task is lost.
            int count = 0;
            Action queueMany = () => { for (int i = 0; i < 200000; i++) Dispatcher.invoke(() => count++); };
            var workers = new[] { new Thread(() => queueMany()), new Thread(() => queueMany()) };
            Array.ForEach(workers, w => w.Start());
            // count++ is not atomic, but every increment runs on this one pumping thread, so
            // 400000 can be reached only if no queued task was lost.
            Pump(() => Array.TrueForAll(workers, w => !w.IsAlive) && count == 400000);
            Assert.Equal(400000, count);

            // A task that queues itself again runs once a tick, so the pumping thread is not held.
            int again = 0;
            Action requeue = null;
            requeue = () => { if (++again < 1000) Dispatcher.invoke(requeue); };
            Dispatcher.invoke(requeue);
            Pump(() => again > 0);
            // Pump stops as soon as again is above zero; had a requeued task run in the same tick,
            // again would already be 1000.
            Assert.InRange(again, 1, 999);
        }

        [Fact]
        public void FailingTasks_AreReportedAndNullTasksDroppedWhileTheRestRun()
        {
            var ran = new List<string>();
            var console = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(console);
            try
            {
                Dispatcher.InitDispatcher();
                Dispatcher.invoke(() => { throw new InvalidOperationException("boom"); });
                Dispatcher.invoke(() => ran.Add("after throw"));
                // The lambda takes no parameters, so one argument makes the call fail; it is
                // reported like the throwing task and does not run.
                Dispatcher.invoke(() => ran.Add("wrong args"), new object[] { 1 });
                Dispatcher.invoke((Task)null);
                Dispatcher.invoke((Action)null);
                Dispatcher.invoke(() => ran.Add("last"));
                Pump(() => ran.Count == 2);
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Equal(new[] { "after throw", "last" }, ran);
            string[] lines = console.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Two lines come from the throwing task and the wrong-argument call; the two null
            // tasks are dropped without printing anything.
            Assert.Equal(2, lines.Length);
            Assert.All(lines, line => Assert.StartsWith("An error occured while dispatching a message: ", line));
        }

        [Fact]
        public void StopDispatching_HoldsTasksUntilStartDispatcher()
        {
            var ran = new List<int>();
            Dispatcher.InitDispatcher();
            Dispatcher.StopDispatching();
            Dispatcher.invoke(() => ran.Add(1));
            Dispatcher.invoke(() => ran.Add(2));
            // With a condition that is never met, Pump simply pumps for 200 ms, which shows
            // nothing runs while dispatching is stopped.
            Pump(() => false, 200);
            Assert.Empty(ran);
            Dispatcher.StartDispatcher();
            Pump(() => ran.Count == 2);
            Assert.Equal(new[] { 1, 2 }, ran);
        }

        [Fact]
        public void BeforeInitDispatcher_EveryCallIsRefused()
        {
            // The initialized flag is static and never reset, so this runs in a fresh AppDomain.
            AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                fresh.DoCallBack(CallBeforeInit);
            }
            finally
            {
                // Unloading in finally removes the domain even when an assertion inside it fails.
                AppDomain.Unload(fresh);
            }
        }

        private static void CallBeforeInit()
        {
            Action[] calls = { () => Dispatcher.invoke(() => { }), Dispatcher.StartDispatcher, Dispatcher.StopDispatching };
            foreach (Action call in calls)
            {
                // Assert.Throws needs the exact type Exception, so a subclass would fail this
                // check.
                Exception refused = Assert.Throws<Exception>(call);
                Assert.StartsWith("Dispatcher has not been initialized!", refused.Message);
            }
        }
    }
}
