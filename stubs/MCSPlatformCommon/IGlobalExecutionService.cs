// Stand-in for the host application's SDK (PrisaDex.MCSPlatformCommon.Interfaces): the service that runs the measurement sequences.
namespace PrisaDex.MCSPlatformCommon.Interfaces
{
    /// <summary>Runs measurement sequences; view models receive it.</summary>
    public interface IGlobalExecutionService
    {
    }
}
