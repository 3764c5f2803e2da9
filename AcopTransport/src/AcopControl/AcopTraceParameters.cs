using System;
using System.Windows.Forms;
using AcopTransport;

namespace AcopControl
{
    /// <summary>
    /// Passed as the reference to Attach to select a trace monitor instead of a normal one.
    /// Detach(param) then stops the trace.
    /// </summary>
    public class AcopTraceParameters
    {
        /// <summary>
        /// Defaults to false, meaning updates are captured asynchronously.
        /// </summary>
        private bool triggered;

        public AcopTraceParameters() { }
        /// <summary>
        /// IsTriggeredUpdates property which identifies if monitor updates are synchronous 
        /// to value changes.
        /// Default is false for asynchronous update captures.
        /// </summary>
        public bool IsTriggeredUpdates
        {
            get
            {
                return triggered;
            }
            set
            {
                triggered = value;
            }
        } //  public Boolean IsTriggeredUpdates
    } //  public class AcopTraceParameters
} //  namespace AcopControl
