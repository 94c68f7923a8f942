/*
 * Holds a function, its argument and a callback, and ExecuteTask runs the function and then passes
 * its result to the callback on the same thread.
 */
using System;

namespace TormeRa.Interop
{
    internal class TaskContext
    {
        private readonly Func<object, object> m_taskFunction;
        private readonly object m_taskParameter;
        private readonly Action<object> m_callbackFunction;

        public TaskContext(Func<object, object> taskFunction, object taskParameter, Action<object> callbackFunction)
        {
            m_taskFunction = taskFunction;
            m_taskParameter = taskParameter;
            m_callbackFunction = callbackFunction;
        }

        public void ExecuteTask()
        {
            object resultParam = m_taskFunction(m_taskParameter);
            // If the function throws, this line is not reached and the callback never runs.
            m_callbackFunction(resultParam);
        }
    }
}
