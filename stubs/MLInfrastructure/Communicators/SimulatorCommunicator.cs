// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Communicators): the communicator of the "Simulator" interface.
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;

namespace PrisaDex.MLInfrastructure.Communicators
{
    /// <summary>
    /// Answers queries from <see cref="SimulatorSettings.SimulatedCommands"/>; a query the
    /// dictionary lacks gets an empty answer, and writes are accepted and dropped.
    /// </summary>
    public sealed class SimulatorCommunicator : ICommunicator
    {
        private readonly SimulatorSettings settings;

        /// <summary>Creates a communicator answering from <paramref name="settings"/>.</summary>
        public SimulatorCommunicator(SimulatorSettings settings)
        {
            this.settings = settings;
        }

        public void Write(string command)
        {
        }

        public string Query(string query)
        {
            return settings.SimulatedCommands != null && settings.SimulatedCommands.TryGetValue(query, out var answer) ? answer : string.Empty;
        }

        public string Query(string query, int timeoutInMilliseconds)
        {
            return Query(query);
        }
    }
}
