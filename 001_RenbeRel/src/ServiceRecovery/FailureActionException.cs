/*
 * A plain exception subclass that adds no members, giving callers the usual constructor set for a
 * message and an inner cause.
 */
using System;
using System.ServiceProcess;

namespace RenbeRel.ServiceRecovery
{
    [Serializable]
    public class FailureActionException : Exception
    {
        public FailureActionException() { }
        public FailureActionException(string message) : base(message) { }
        public FailureActionException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Used when serialization rebuilds an instance, together with the Serializable attribute
        /// on the class.
        /// </summary>
        protected FailureActionException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
