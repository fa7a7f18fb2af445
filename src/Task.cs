using System;

namespace org.talbetec.dispatching
{
    /// <summary>
    /// Holds a callback and its argument array until the dispatcher runs it on a later tick.
    /// </summary>
    public class Task
    {
        /// <summary>
        /// The reference to the function the task wants to complete
        /// </summary>
        private Action method;
        /// <summary>
        /// The arguments of the to be called function
        /// </summary>
        private object[] args;

        /// <summary>
        /// The constructor of the task
        /// </summary>
        /// <param name="method">The reference to the method to call...</param>
        public Task(Action method)
        {
            this.method = method;
            // A null args is what DynamicInvoke gets for the one-argument constructor, matching an
            // Action that takes no parameters.
            this.args = null;
        }
        /// <summary>
        /// The constructor of the task
        /// </summary>
        /// <param name="method">The reference to the method to call...</param>
        /// <param name="args">The arguments of the method...</param>
        public Task(Action method, object[] args)
        {
            this.method = method;
            // The array is stored as given, so changes to it before the tick are seen when the
            // task runs.
            this.args = args;
        }

        /// <summary>
        /// The simple function that returns the reference to the function to call...
        /// </summary>
        public Action getMethod()
        {
            return method;
        }
        /// <summary>
        /// The simple function that returns the reference to the arguments of the function to call...
        /// </summary>
        public object[] getArgs()
        {
            return args;
        }
    }
}
