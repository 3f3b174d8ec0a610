// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Interfaces): the application log.
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MLInfrastructure.Interfaces
{
    /// <summary>Writes messages to the application log.</summary>
    public interface ILoggerFacade
    {
        /// <summary>Logs <paramref name="message"/> under <paramref name="category"/>.</summary>
        void Log(string message, Category category);
    }
}
