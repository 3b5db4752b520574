/*
 * Declares a serializable exception type whose three constructors pass any message and inner
 * exception straight to Exception.
 */
using System;
using System.Diagnostics.Metrics;

namespace RenbeRel.Services.Logging
{
    [Serializable]
    public class ExecuteCommandsException : Exception
    {
        public ExecuteCommandsException() { }
        public ExecuteCommandsException(string message) : base(message) { }
        /// <summary>
        /// Wrapping keeps the caught exception as InnerException, preserving its own message and
        /// stack trace.
        /// </summary>
        public ExecuteCommandsException(string message, Exception inner) : base(message, inner) { }
    }


}
