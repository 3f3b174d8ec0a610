// Stand-in for the host application's SDK (MCSPlatformCommon.Communicators): the link to an instrument.
using System;

namespace MCSPlatformCommon.Communicators
{
    /// <summary>Sends commands to an instrument and reads its answers.</summary>
    public interface ICommunicator
    {
        /// <summary>Sends a command.</summary>
        void Write(string command);

        /// <summary>Sends a query and returns the answer.</summary>
        string Query(string query);

        /// <summary>Sends a query and waits up to <paramref name="timeoutInMilliseconds"/> for the answer.</summary>
        string Query(string query, int timeoutInMilliseconds);
    }

    /// <summary>The instrument could not be reached or answered wrongly.</summary>
    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string message)
            : base(message)
        {
        }
    }
}
