// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Exceptions): the exception for an operation that failed.
using System;

namespace PrisaDex.MLInfrastructure.Exceptions
{
    /// <summary>
    /// Thrown when an operation could not be completed; the cause is the inner exception.
    /// </summary>
    public class OperationFailedException : Exception
    {
        /// <summary>
        /// Creates the exception with its message and cause.
        /// </summary>
        public OperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
