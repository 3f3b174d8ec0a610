// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): a magnet field controller driver.
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>
    /// A driver that sets the magnetic field.
    /// </summary>
    public interface IFieldController
    {
        /// <summary>The largest field the controller can set.</summary>
        Field MaximumFieldSetpoint { get; }

        /// <summary>Starts ramping to <paramref name="field"/> without waiting for it.</summary>
        void StartGoToField(Field field);
    }
}
