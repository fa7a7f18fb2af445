using System;

namespace org.talbetec.dispatching
{
    using System.Windows.Forms;

    public class Dispatcher
    {
        /// <summary>
        /// The timer that will extract the tasks from the list on every tick, should there be any...
        /// </summary>
        private static Timer timer = null;

        /// <summary>
        /// The list of tasks
        /// </summary>
        static System.Collections.Generic.Queue<Task> tasks = null;

        /// <summary>
        /// Guards the list of tasks, which invoke fills from any thread while the timer empties it
        /// </summary>
        private static readonly object tasksLock = new object();

        /// <summary>
        /// If the initDispatcher function has been called, this flag will be set to TRUE...
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// The function that initializes the Dispatcher engine...
        /// </summary>
        /// <returns>True if it went well...</returns>
        public static bool InitDispatcher()
        {
            // Calling this again replaces the queue with an empty one, so tasks still waiting are
            // dropped.
            tasks = new System.Collections.Generic.Queue<Task>();

            if (timer != null)
            {
                timer.Stop();
            }

            // A Windows Forms timer raises Tick on the thread that pumps messages, which is what
            // keeps the queued callbacks on the user-interface thread.
            timer = new Timer();
            timer.Interval = 1;
            timer.Tick+=new EventHandler(timer_Tick);

            initialized = true;

            // Dispatching starts right away; StopDispatching pauses the ticks but leaves the queue
            // filling.
            StartDispatcher();

            return true;
        }

    
        /// <summary>
        /// The function that starts the dispatching
        /// </summary>
        public static void StartDispatcher()
        {
            if (!initialized)
            {
                throw new Exception("Dispatcher has not been initialized! Call the initDispatcher function (once) when starting the application...");
            }
        
                timer.Start();
            
        }

        /// <summary>
        /// The function that stops the dispatching
        /// </summary>
        public static void StopDispatching()
        {
            if (!initialized)
            {
                throw new Exception("Dispatcher has not been initialized! Call the initDispatcher function (once) when starting the application...");
            }

            
                    timer.Stop();
                
           
        }

        /// <summary>
        /// The function that executes the queued tasks
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private static void timer_Tick(object sender, EventArgs e)
        {
       
            // Only the tasks waiting when the tick starts are run, so a task that calls invoke from
            // inside its own body has its new task run on the next tick.
            int pending;
            lock (tasksLock)
            {
                pending = tasks.Count;
            }
            while(pending-- > 0)
            {
                Task task;
                lock (tasksLock)
                {
                    // InitDispatcher, called by a task, may have emptied the queue.
                    if (tasks.Count == 0)
                    {
                        break;
                    }
                    task=tasks.Dequeue();
                }
                // Null entries are accepted by invoke(Task) and are dropped here without a
                // message.
                if (task == null)
                {
                    continue;
                }
                Action method = task.getMethod();
                if (null ==method)
		            continue;
                try
                {
                    // Action takes no parameters, so null or an empty array works here, while any
                    // other array makes DynamicInvoke throw and ends up in the catch below.
                    method.DynamicInvoke(task.getArgs());
                }
                catch (Exception exc)
                {
                    // Only the message is written (the task's own, not DynamicInvoke's wrapper), and
                    // the loop goes on with the next task, so one failing task never stops the others.
                    Console.WriteLine("An error occured while dispatching a message: " + (exc.InnerException ?? exc).Message);
                }

            }

        }

        /// <summary>
        /// The function that adds a task to the end of the list
        /// </summary>
        /// <param name="method">The function...</param>
        public static void invoke(Action method)
        {
            invoke(new Task(method));
        }

        /// <summary>
        /// The function that adds a task to the end of the list
        /// </summary>
        /// <param name="method">The function...</param>
        /// <param name="args">The arguments of the function if any...</param>
        public static void invoke(Action method, object[] args)
        {
            invoke(new Task(method, args));
        }

        /// <summary>
        /// The function that adds a task to the end of the list
        /// </summary>
        /// <param name="order">The task</param>
        public static void invoke(Task order)
        {

            // Work is refused before initialization because the queue is still null until
            // InitDispatcher runs.
            if (!initialized)
            {
                throw new Exception("Dispatcher has not been initialized! Call the initDispatcher function (once) when starting the application...");
            }
         
            lock (tasksLock)
            {
                tasks.Enqueue(order);
            }
            
        }
    }
}
